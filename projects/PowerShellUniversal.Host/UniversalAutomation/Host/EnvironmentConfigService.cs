using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using PowerShellUniversal;

namespace UniversalAutomation.Host
{
    /// <summary>
    /// Turns the environment configuration the server sends (an execution environment plus its
    /// resolved variables) into PowerShell session settings: the modules to import, the module
    /// path, the language mode and the variables.
    /// </summary>
    public static class EnvironmentConfigService
    {
        /// <summary>
        /// Receives the setup steps as they happen (for example an app's startup log).
        /// </summary>
        public static Action<string> LogAction { get; set; }

        public static InitialSessionState CreateSessionState(EnvironmentConfig environmentConfig, PSULogger logger = null)
        {
            var environment = environmentConfig?.Environment;
            var initialSessionState = InitialSessionState.CreateDefault();

            if (OperatingSystem.IsWindows())
            {
                initialSessionState.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Bypass;
            }

            // The bundled Universal module (PSUModulePath in the host, Modules beside the server) is in every
            // runspace: its cmdlets (New-PSUAuthenticationResult in authentication.ps1...) and its Secret: drive.
            var universalModule = Path.Combine(Environment.GetEnvironmentVariable("PSUModulePath") ?? Path.Combine(AppContext.BaseDirectory, "Modules"), "Universal", "Universal.psd1");
            if (File.Exists(universalModule))
            {
                initialSessionState.ImportPSModule(universalModule);
            }

            if (environment != null)
            {
                AddModulePaths(environment, logger);

                if (!string.IsNullOrWhiteSpace(environment.Language) && Enum.TryParse<PSLanguageMode>(environment.Language, true, out var languageMode))
                {
                    Log(logger, $"Language mode: {languageMode}");
                    initialSessionState.LanguageMode = languageMode;
                }

                var modules = GetModules(environment);
                if (modules.Length > 0)
                {
                    Log(logger, $"Importing modules: {string.Join(", ", modules)}");
                    initialSessionState.ImportPSModule(modules);
                }
            }

            foreach (var variable in GetVariables(environmentConfig))
            {
                initialSessionState.Variables.Add(new SessionStateVariableEntry(variable.Name, GetValue(variable), variable.Description ?? string.Empty));
            }

            return initialSessionState;
        }

        /// <summary>
        /// Applies the same settings to a runspace that is already open (a remote or out-of-process
        /// runspace, where no initial session state can be handed over).
        /// </summary>
        public static void ConfigureRunspace(EnvironmentConfig environmentConfig, Runspace runspace, PSULogger logger)
        {
            var environment = environmentConfig?.Environment;

            using var powerShell = PowerShell.Create();
            powerShell.Runspace = runspace;

            if (environment?.PSModulePath?.Any(m => !string.IsNullOrWhiteSpace(m)) == true)
            {
                var paths = string.Join(Path.PathSeparator, environment.PSModulePath.Where(m => !string.IsNullOrWhiteSpace(m)));
                powerShell.AddScript("param($Paths) $env:PSModulePath = $Paths + [System.IO.Path]::PathSeparator + $env:PSModulePath").AddArgument(paths);
                Invoke(powerShell, logger);
            }

            var modules = environment == null ? Array.Empty<string>() : GetModules(environment);
            if (modules.Length > 0)
            {
                Log(logger, $"Importing modules: {string.Join(", ", modules)}");
                powerShell.AddCommand("Import-Module").AddParameter("Name", modules);
                Invoke(powerShell, logger);
            }

            foreach (var variable in GetVariables(environmentConfig))
            {
                powerShell.AddCommand("Set-Variable").AddParameter("Name", variable.Name).AddParameter("Value", GetValue(variable)).AddParameter("Scope", "Global");
                Invoke(powerShell, logger);
            }
        }

        /// <summary>
        /// The environment's module folders come first in the process's PSModulePath, so its
        /// modules win over others of the same name.
        /// </summary>
        private static void AddModulePaths(ExecutionEnvironment environment, PSULogger logger)
        {
            var paths = environment.PSModulePath?.Where(m => !string.IsNullOrWhiteSpace(m)).ToList() ?? new List<string>();
            if (paths.Count == 0)
            {
                return;
            }

            var current = Environment.GetEnvironmentVariable("PSModulePath") ?? string.Empty;
            var existing = current.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
            var combined = paths.Concat(existing.Where(m => !paths.Contains(m, StringComparer.OrdinalIgnoreCase)));
            var value = string.Join(Path.PathSeparator, combined);

            Log(logger, $"Module path: {value}");
            Environment.SetEnvironmentVariable("PSModulePath", value);
        }

        private static string[] GetModules(ExecutionEnvironment environment)
        {
            return environment.Modules?.Where(m => !string.IsNullOrWhiteSpace(m)).ToArray() ?? Array.Empty<string>();
        }

        /// <summary>
        /// Variables held in a vault are left out: their values are not in the configuration and
        /// are read through the client when a script asks for them.
        /// </summary>
        private static IEnumerable<Variable> GetVariables(EnvironmentConfig environmentConfig)
        {
            return environmentConfig?.Variables?.Where(v => !string.IsNullOrWhiteSpace(v.Name) && string.IsNullOrWhiteSpace(v.Vault)) ?? Enumerable.Empty<Variable>();
        }

        /// <summary>
        /// Values that start with "&lt;" are CLIXML; a value that does not deserialize is kept as the
        /// string.
        /// </summary>
        private static object GetValue(Variable variable)
        {
            if (variable.Value?.StartsWith("<") ?? false)
            {
                try
                {
                    return PSSerializer.Deserialize(variable.Value);
                }
                catch
                {
                    return variable.Value;
                }
            }

            return variable.Value;
        }

        private static void Invoke(PowerShell powerShell, PSULogger logger)
        {
            try
            {
                powerShell.Invoke();
                foreach (var error in powerShell.Streams.Error)
                {
                    logger?.LogWarning(error.ToString());
                }
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex.Message);
            }
            finally
            {
                powerShell.Commands.Clear();
                powerShell.Streams.Error.Clear();
            }
        }

        private static void Log(PSULogger logger, string message)
        {
            logger?.LogDebug(message);
            LogAction?.Invoke(message);
        }
    }
}
