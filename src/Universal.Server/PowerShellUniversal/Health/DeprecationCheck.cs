/*
 * Scans the configured repository directory and every script module base recorded in the database
 * for deprecated features. Each existing root gets its `.universal/eventHubs.ps1` and
 * `.universal/scripts.ps1` files parsed with the PowerShell parser. Any event hub, whether found
 * in the database or as a `New-PSUEventHub` call, adds one warning placed first. A `New-PSUScript`
 * call using a deprecated parameter adds a warning with its line number. Missing roots and
 * unparsable scripts also warn, and every message text comes from resources looked up by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Management.Automation.Language;
using System.Reflection;
using System.Resources;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;

namespace PowerShellUniversal.Health {
    /// <summary>
    /// Reports deprecated repository items.
    /// </summary>
    [SuppressMessage("Design", "CA1515:Consider making public types internal", Justification = "PowerShell Universal discovers health checks dynamically.")]
    public class DeprecationCheck : IHealthCheck {
        private static readonly ResourceManager Resources =
            new ResourceManager(typeof(DeprecationCheck));

        public bool Windows {
            get { return true; }
        }

        public bool Unix {
            get { return true; }
        }

        public string Name {
            get { return "Deprecation"; }
        }

        public string Description {
            get { return Text("Description"); }
        }

        [SuppressMessage("Maintainability", "CA1506:Reduce type coupling", Justification = "The check gathers APIs, configuration, and repositories.")]
        public HealthCheck Check(IServiceProvider serviceProvider, Hashtable options) {
            // The scope disposes the scoped database and configuration services when `Check`
            // returns.
            using var scope = serviceProvider.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var configuration = scope.ServiceProvider.GetRequiredService<IConfigurationService>();
            string apiRoot = Path.GetFullPath(configuration.RepositoryDirectory);

            // Paths collapse ignoring case only on Windows, so `C:\Repo` and `c:\repo` count as
            // one root there but stay two roots elsewhere.
            var comparer = OperatingSystem.IsWindows() ?
                StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
            var roots = new HashSet<string>(comparer) { apiRoot };
            var warnings = new List<string>();

            // Event hubs stored in the database count as deprecated use even when no root has an
            // event hub script.
            bool eventHubsFound = database.GetTable<EventHub>().Exists();
            foreach (var script in database.GetTable<Script>().Query(script =>
                script.SourceModuleBase != null &&
                script.SourceModuleBase != string.Empty)) {
                // The query already drops null and empty values; this also skips whitespace-only
                // values before they reach `GetFullPath`.
                if (!string.IsNullOrWhiteSpace(script.SourceModuleBase)) {
                    roots.Add(Path.GetFullPath(script.SourceModuleBase));
                }
            }

            // Sorting with the same comparer keeps the warning order the same from run to run.
            foreach (string root in roots.OrderBy(path => path, comparer)) {
                // A missing root adds one warning and skips both script files for that root.
                if (!Directory.Exists(root)) {
                    warnings.Add(Format("UnavailableRoot", root));
                    continue;
                }

                string eventHubPath = Path.Combine(root, ".universal", "eventHubs.ps1");
                string eventHubSource = ReadIfPresent(eventHubPath);
                if (eventHubSource != null) {
                    ScriptBlockAst ast = Parse(eventHubSource,
                        eventHubPath, warnings);
                    // The `|=` keeps a true result from the database or from an earlier root.
                    eventHubsFound |= Commands(ast)
                        .Any(command => IsCommand(command, "New-PSUEventHub"));
                }

                string manifestPath = Path.Combine(root, ".universal", "scripts.ps1");
                string manifestSource = ReadIfPresent(manifestPath);
                if (manifestSource != null) {
                    ScriptBlockAst ast = Parse(manifestSource, manifestPath, warnings);
                    // Only the first offending `New-PSUScript` call in a manifest is reported,
                    // even if several use the deprecated parameter.
                    CommandAst deprecatedCommand = Commands(ast).FirstOrDefault(command =>
                        IsCommand(command, "New-PSUScript") &&
                        command.CommandElements.OfType<CommandParameterAst>()
                            .Any(IsDeprecatedScriptParameter));
                    if (deprecatedCommand != null) {
                        warnings.Add(Format("DeprecatedScriptParameter", manifestPath,
                            deprecatedCommand.Extent.StartLineNumber));
                    }
                }
            }

            if (eventHubsFound) {
                // The event hub warning appears once at the front, however many roots define hubs.
                warnings.Insert(0, Text("DeprecatedEventHubs"));
            }

            return new HealthCheck {
                Status = warnings.Count == 0 ? HealthCheckLevel.Ok : HealthCheckLevel.Warning,
                Message = warnings.Count == 0 ? Text("NoDeprecations") :
                    string.Join(" ", warnings)
            };
        }

        public bool ShouldCheck(IServiceProvider serviceProvider) {
            return true;
        }

        /// <summary>
        /// Returns null only when the file or its directory is absent; other I/O errors propagate
        /// out of `Check`. The share flags let the file be read while another process is writing or
        /// deleting it.
        /// </summary>
        private static string ReadIfPresent(string path) {
            try {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            catch (FileNotFoundException) {
                return null;
            }
            catch (DirectoryNotFoundException) {
                return null;
            }
        }

        private static ScriptBlockAst Parse(string source, string path,
            List<string> warnings) {
            // The parser still returns a tree when there are errors, so the file gets one warning
            // and the partial tree is scanned anyway.
            ScriptBlockAst ast = Parser.ParseInput(source, out _, out ParseError[] errors);
            if (errors.Length > 0) {
                warnings.Add(Format("InvalidScript", path));
            }

            return ast;
        }

        private static IEnumerable<CommandAst> Commands(ScriptBlockAst ast) {
            // The `true` argument searches nested script blocks, so calls inside functions are
            // found too.
            return ast.FindAll(node => node is CommandAst, true).OfType<CommandAst>();
        }

        private static bool IsCommand(CommandAst command, string name) {
            string cmdlet = command.GetCommandName();
            if (String.IsNullOrWhiteSpace(cmdlet)) {
                return false;
            }

            // Strips a module qualifier, so `Universal\New-PSUScript` becomes `New-PSUScript`;
            // with no backslash the index is -1 and the whole name is kept.
            int separator = cmdlet.LastIndexOf('\\');
            return cmdlet.Substring(separator + 1)
                .Equals(name, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsDeprecatedScriptParameter(CommandParameterAst parameter) {
            // Matches prefixes of `Parameter` of at least three characters, so `-Par` and `-Param`
            // count but `-Pa` does not.
            return parameter.ParameterName.Length >= 3 &&
                "Parameter".StartsWith(parameter.ParameterName,
                    StringComparison.OrdinalIgnoreCase);
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Health check messages are displayed in the current culture.")]
        private static string Format(string name, params object[] arguments) {
            return String.Format(System.Globalization.CultureInfo.CurrentCulture,
                Text(name), arguments);
        }

        private static string Text(string name) {
            // A missing resource name throws rather than producing an empty message.
            return Resources.GetString(name) ??
                throw new InvalidOperationException(
                    "Missing deprecation health check resource '" + name + "'.");
        }
    }
}
