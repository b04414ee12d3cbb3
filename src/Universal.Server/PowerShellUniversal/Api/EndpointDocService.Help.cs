/*
 * Builds the PowerShell help object for an API endpoint, either by running Get-Help on a module
 * command or by wrapping the endpoint's script in a temporary function. Script text is read from
 * the endpoint's file when a path is set, otherwise taken from its inline script block. Any
 * documentation definition runs first in the same runspace, and failures are logged and turn into
 * a null result. OaResponse and OaRequest are plain property holders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using PowerShellUniversal.Platform;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Management.Automation.Language;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Microsoft.Extensions.Logging;
using System.Reflection;
using YamlDotNet.RepresentationModel;

namespace PowerShellUniversal.Api
{
    public partial class EndpointDocService : IEndpointDocService
    {
        private object GetEndpointHelp(Endpoint endpoint, EndpointDocumentation docs, Runspace runspace)
        {
            _logger.LogDebug("Getting endpoint help for {Endpoint}", endpoint.Url);

            // When both module and command are non-empty, help comes only from the module command;
            // the documentation definition and script text are ignored.
            if (endpoint is { Module.Length: > 0, Command.Length: > 0 })
            {
                return GetEndpointModuleHelp(endpoint, runspace);
            }

            var scriptText = endpoint.ScriptBlock;

            if (endpoint.Path.IsNotNullOrEmpty())
            {
                var path = _pathService.GetEndpointPath(endpoint);

                // A configured path whose file is missing returns null; it does not fall back to
                // the inline script block.
                if (!File.Exists(path))
                {
                    return null;
                }

                scriptText = File.ReadAllText(path);
            }

            using var powerShell = PowerShell.Create();

            powerShell.Runspace = runspace;

            if (docs?.Definition != null)
            {
                // AddStatement separates the definition from the wrapper script, so both run in
                // order in one invocation.
                powerShell.AddScript(docs.Definition).AddStatement();
            }

            var usingStatements = new System.Text.StringBuilder();
            var otherLines = new System.Text.StringBuilder();

            // A null script yields no lines, so the wrapper function gets an empty body; all three
            // line-ending styles are split.
            foreach (var line in scriptText?.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None) ?? Array.Empty<string>())
            {
                var trimmed = line.TrimStart();
                // PowerShell only accepts using statements at the top of a script, so they are
                // hoisted out of the function body; the match ignores leading whitespace, but the
                // untrimmed line is kept.
                if (trimmed.StartsWith("using namespace ", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.StartsWith("using module ", StringComparison.OrdinalIgnoreCase))
                {
                    usingStatements.AppendLine(line);
                }
                else
                {
                    otherLines.AppendLine(line);
                }
            }

            // Wrapping the remaining lines as the body of Xyz makes their param block and
            // comment-based help become that function's help.
            string script = $@"{usingStatements}{System.Environment.NewLine}function Xyz {{ {System.Environment.NewLine}{otherLines}{System.Environment.NewLine} }}";

            powerShell
                .AddScript(script);

            powerShell
                .AddStatement()
                .AddScript("Get-Command 'Xyz' -ErrorAction SilentlyContinue | Get-Help");

            try
            {
                // First throws when nothing is returned, for example when Xyz was not defined, and
                // that is handled by the catch below.
                return powerShell.Invoke<object>().First();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load endpoint help for {Endpoint}", endpoint.Url);
                return null;
            }
        }

        private object GetEndpointModuleHelp(Endpoint endpoint, Runspace runspace)
        {
            using var powerShell = PowerShell.Create();
            powerShell.Runspace = runspace;

            powerShell.AddScript("$accelerator = [PSObject].Assembly.GetType('System.Management.Automation.TypeAccelerators')\n$accelerator::Add('Documentation', 'PowerShellUniversal.DocumentationAttribute')");

            // The accelerator script runs on its own, and the command list is cleared afterwards
            // so Get-Help is not chained onto it.
            powerShell.Invoke();
            powerShell.Commands.Clear();

            powerShell
                .AddCommand($"Get-Help")
                .AddParameter("Name", $"{endpoint.Module}\\{endpoint.Command}");

            try
            {
                return powerShell.Invoke<object>().First();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load endpoint help for {Endpoint}", endpoint.Url);
                return null;
            }
        }
    }

    public class OaResponse
    {
        public string Description { get; set; }
        public string Example { get; set; }
        public Dictionary<string, string> Content { get; set; }
    }

    public class OaRequest
    {
        public string Description { get; set; }
        public string Example { get; set; }
        public Dictionary<string, string> Content { get; set; }
        public bool Required { get; set; }
    }

}
