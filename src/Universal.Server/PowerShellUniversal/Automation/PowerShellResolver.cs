/*
 * Discovers the scripting runtimes available to the server and maps an environment specifier to
 * one of the stored execution environments. GetInstalledVersions resolves each candidate in
 * PowerShellRuntimes to a full path with an in-process Get-Command. It then launches that
 * executable with its version arguments and records the output. On Windows it also adds the newest
 * preview install found under Program Files and a Windows PowerShell 5.1 entry, and on every
 * platform it appends Integrated and PowerShell 7 labels. GetPowerShellVersion never probes the
 * disk; it only searches the database's ExecutionEnvironments with a wildcard pattern.
 */
using System.IO;
using System.Collections.Generic;
using System;
using System.Linq.Expressions;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Management.Automation;
using Newtonsoft.Json.Linq;
using PowerShellUniversal.Services;
using UniversalAutomation;
using System.Runtime.InteropServices; 
using Microsoft.Win32.SafeHandles;

namespace PowerShellUniversal.Automation
{
    public class PowerShellResolver : IPowerShellResolver
    {

        private readonly IDatabase _database;
        private readonly ILogger _logger;

        /// <summary>
        /// Runs pwsh without logo or profile and prints only the version, such as "7.4.1", so
        /// profile scripts don't run and the captured stdout is just the version text.
        /// </summary>
        private const string PowerShellVersionArguments = "-NoLogo -NoProfile -Command \"& { $PSVersionTable.PSVersion.ToString() }\"";
        private const string PythonVersionArguments = "-V";
        /// <summary>
        /// Stored as the Arguments of Python environments; the {scriptPath} token is left as is and
        /// is not substituted anywhere in this class.
        /// </summary>
        private const string PythonExecuteArguments = "{scriptPath}";

        /// <summary>
        /// Windows kernel32 imports used only by FindPsCoreWindowsInstallation; the pointer filled
        /// by the disable call must be handed back unchanged to the revert call.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "Wow64DisableWow64FsRedirection", SetLastError = true)]
        private static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

        [DllImport("kernel32.dll", EntryPoint = "Wow64RevertWow64FsRedirection", SetLastError = true)]
        private static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);

        public PowerShellResolver(IDatabase database, ILogger<PowerShellResolver> logger)
        {
            _database = database;
            _logger = logger;
        }

        public bool WindowsCompatEnabled()
        {
            // Implicit Windows compatibility only applies on Windows, so other platforms report
            // false without starting PowerShell.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return false;
            }

            // The config file is looked up in the home folder of the PowerShell hosted in this
            // process, not in that of any external pwsh.
            using var ps = PowerShell.Create();
            var psHome = ps.AddScript("$PSHome").Invoke<string>()
            .First();

            var configPath = Path.Combine(psHome, "powershell.config.json");

            // A missing config file, or a missing DisableImplicitWinCompat key below, means the
            // default applies and compatibility is on.
            if (!File.Exists(configPath))
            {
                return true;
            }

            var configText = File.ReadAllText(configPath);
            var jsonTest = JsonConvert.DeserializeObject<JObject>(configText);

            if (jsonTest == null || jsonTest["DisableImplicitWinCompat"] == null)
            {
                return true;
            }

            // The setting is a disable flag, so it is negated: true in the file yields false here.
            return !jsonTest["DisableImplicitWinCompat"].Value<bool>();
        }

        public ExecutionEnvironment GetPowerShellVersion(string specifier)
        {
            // Materialised once so both passes below walk the same snapshot.
            var executionEnvironments = _database.ExecutionEnvironments.ToArray();

            // Escape the specifier, handle wildcards, and ensure exact match for the whole string
            var adjustedSpecifier = Regex.Escape(specifier)
                .Replace(@"\?", ".")    // Handle single-character wildcard
                .Replace(@"\*", ".*");   // Handle multi-character wildcard

            // Construct the regex pattern to ensure exact match
            var pattern = $"^{adjustedSpecifier}$";

            // Check Name field
            foreach (var ee in executionEnvironments)
            {
                // Name matches win over Version matches, and within each pass the first
                // environment in database order is returned; matching is case-sensitive. Example:
                // specifier "7.*" escapes to "7\.\*", becomes "^7\..*$", and matches a Version of
                // "7.4.1".
                if (ee.Name != null && System.Text.RegularExpressions.Regex.IsMatch(ee.Name, pattern))
                {
                    return ee;
                }
            }

            // Check Version field
            foreach (var ee in executionEnvironments)
            {
                if (ee.Version != null && System.Text.RegularExpressions.Regex.IsMatch(ee.Version, pattern))
                {
                    return ee;
                }
            }

            // Handle special case for "Agent"
            if (specifier == "Agent")
            {
                // Reached only when nothing stored matched; "Agent" then falls back to a
                // PowerShell 7 label whose Path is the label itself, and any other unmatched
                // specifier yields null.
                return new ExecutionEnvironment { Name = "PowerShell 7", Path = "PowerShell 7" };
            }

            return null;
        }

        public IEnumerable<ExecutionEnvironment> GetInstalledVersions()
        {
            List<ExecutionEnvironment> environments = new List<ExecutionEnvironment>();
            // Candidates are tried in array order, so when several names resolve to the same file,
            // only the first one keeps its entry.
            foreach (ScriptingRuntime runtime in PowerShellRuntimes)
            {
                // A null or blank result means Get-Command found nothing for this name on this
                // host, and the candidate is skipped.
                string runtimePath = GetFullPath(runtime.Path);
                if (string.IsNullOrWhiteSpace(runtimePath))
                {
                    continue;
                }

                // Gross because packaging so we'll just hard code
                if (runtimePath.StartsWith("/mnt"))
                {
                    continue;
                }

                // Names such as pwsh.exe and pwsh can resolve to one executable; the resolved path
                // is compared with EqualsIgnoreCase, so it is listed once.
                if (environments.Any(m => m.Path.EqualsIgnoreCase(runtimePath)))
                {
                    continue;
                }

                // Any exception from launching the runtime is logged and only this candidate is
                // dropped, so discovery goes on with the rest.
                try
                {
                    string version = GetVersion(runtimePath, runtime);
                    // Version keeps the raw stdout, while Name strips any occurrence of the
                    // runtime name from it; Arguments takes the runtime's ExecuteCommand, which is
                    // null for the PowerShell entries.
                    environments.Add(new ExecutionEnvironment() { Name = $"{runtime.Name} {version.Replace(runtime.Name, string.Empty)}", Path = runtimePath, Version = version, Arguments = runtime.ExecuteCommand, Minimal = runtime.Minimal });
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to get version information.");
                }
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Looks for a preview install directly under Program Files; null means no
                // qualifying folder containing pwsh.exe was found.
                string? psCoreWindows = FindPsCoreWindowsInstallation();
                if (psCoreWindows != null)
                {
                    try
                    {
                        // The version probe reuses the PowerShell version arguments through an
                        // ad-hoc ScriptingRuntime with an empty name; if it throws, the failure is
                        // logged and no preview entry is added.
                        environments.Add(new ExecutionEnvironment() { Name = "PowerShell Preview", Path = psCoreWindows, Version = GetVersion(psCoreWindows, new ScriptingRuntime(string.Empty, psCoreWindows, PowerShellVersionArguments)) });   
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to get version information.");
                    }
                }

                // Listed on every Windows host without checking the disk or the version; its Path
                // is a label, not an executable.
                environments.Add(new ExecutionEnvironment() { Name = "Windows PowerShell 5.1", Path = "Windows PowerShell 5.1" });
            }

            // Appended on all platforms after any discovered runtimes, with Path equal to Name and
            // no Version.
            environments.Add(new ExecutionEnvironment() { Name = "Integrated", Path = "Integrated" });
            environments.Add(new ExecutionEnvironment() { Name = "PowerShell 7", Path = "PowerShell 7" });

            return environments;
        }

        /// <summary>
        /// Each entry pairs a display name with a command name for Get-Command and the arguments
        /// that print its version; the Python entries also carry an execute template and are marked
        /// minimal.
        /// </summary>
        private static readonly ScriptingRuntime[] PowerShellRuntimes =
        {
            new ScriptingRuntime("PowerShell", "pwsh.exe", PowerShellVersionArguments),
            new ScriptingRuntime("PowerShell", "pwsh.so", PowerShellVersionArguments),
            new ScriptingRuntime("PowerShell", "pwsh", PowerShellVersionArguments),

            new ScriptingRuntime("Python", "python.exe", PythonVersionArguments, PythonExecuteArguments, minimal: true),
            new ScriptingRuntime("Python", "python", PythonVersionArguments, PythonExecuteArguments, minimal: true)
        };
        /// <summary>
        /// Returns the pwsh.exe of the highest-numbered folder named "&lt;number&gt;-preview" in
        /// the PowerShell folder of Program Files, or null. Example: folders "7", "6-preview" and
        /// "7-preview", each holding pwsh.exe, yield "...\PowerShell\7-preview\pwsh.exe".
        /// </summary>
        private string? FindPsCoreWindowsInstallation(bool useAlternateBitness = false)
        {
            IntPtr ptr = IntPtr.Zero;
            // Turns off WOW64 file-system redirection on the calling thread, so a 32-bit process
            // sees the native folders. It is restored before the method returns.
            var redirectionDisabled = Wow64DisableWow64FsRedirection(ref ptr);
            try
            {
            // Get the current PowerShell installation folder based on the OS architecture
            string psCoreFolder;

            // With the default false, the 64-bit Program Files is read through %ProgramW6432%;
            // true switches to the x86 folder.
            if (useAlternateBitness)
            {
                psCoreFolder = Environment.ExpandEnvironmentVariables(
                    @"%ProgramFiles(x86)%\PowerShell");
            }
            else
            {
                psCoreFolder = Environment.ExpandEnvironmentVariables(
                    @"%ProgramW6432%\PowerShell");
            }

            // If there is no PSCore folder exit with null
            if (!Directory.Exists(psCoreFolder))
            {
                return null;
            }

            // Get all child folders representing PowerShell installs
            var installFolders = Directory.GetDirectories(psCoreFolder);

            // Find the greatest valued folder (there are
            // likely to be others if 6.1 is installed)
            var greatestValue = -1;
            string? pwshPath = null;
            foreach (var folderPath in installFolders)
            {
                var folderName =
                    new DirectoryInfo(folderPath).Name;
                int folderOrdinal = -1;
                // Folders without a hyphen, such as a stable "7", keep ordinal -1 and are never
                // chosen.
                var hyphenPosition = folderName.IndexOf("-", StringComparison.Ordinal);

                if (hyphenPosition >= 0)
                {
                    var ordinalPart = folderName.Substring(0, hyphenPosition);
                    // Only a numeric prefix qualifies, so a folder like "abc-preview" fails the
                    // parse and is skipped.
                    var isPreviewFolder = int.TryParse(ordinalPart, out int _);

                    if (isPreviewFolder)
                    {
                        var previewIdentifier = folderName.Substring(hyphenPosition + 1);
                        // The suffix must equal "preview" exactly and case-sensitively, so "7-rc"
                        // or "7-Preview" are ignored.
                        var isPreview = previewIdentifier == "preview";

                        folderOrdinal = int.Parse(ordinalPart);
                        // A folder replaces the current best only if its number is higher and
                        // pwsh.exe actually exists in it, so an empty numbered folder cannot win.
                        if (isPreview && folderOrdinal > greatestValue)
                        {
                            var testPath = Path.Combine(psCoreFolder, folderName, "pwsh.exe");
                            if (File.Exists(testPath))
                            {
                                pwshPath = testPath;
                                greatestValue = folderOrdinal;
                            }
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(pwshPath))
            {
                // No PsCore is installed yet
                return null;
            }

            // Returns 'C:\Program Files\PowerShell\n\pwsh.exe'
            return pwshPath;
            }
            finally
            {
                // The revert runs only if disabling succeeded, so the pointer it gets is one that
                // the disable call filled.
                if (redirectionDisabled)
                {
                    Wow64RevertWow64FsRedirection(ptr);
                }
            }
        }


        /// <summary>
        /// Returns the whole standard output as written, without trimming; the exit code is not
        /// checked.
        /// </summary>
        private static string GetVersion(string fileName, ScriptingRuntime runtime)
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo();
            startInfo.FileName = fileName;
            startInfo.Arguments = runtime.VersionCommand;
            startInfo.RedirectStandardOutput = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            using var process = new System.Diagnostics.Process
            {
                StartInfo = startInfo
            };
            process.Start();

            // Standard output is drained before WaitForExit, because waiting first could block if
            // the child fills the pipe buffer and stalls.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// Runs Get-Command in a fresh in-process PowerShell, so lookup follows that session's
        /// PATH; the first match's Source property becomes the full path, and no match gives null.
        /// </summary>
        private static string GetFullPath(string fileName)
        {
            using var ps = PowerShell.Create();
            ps.AddCommand("Get-Command").AddParameter("Name", fileName);
            var command = ps.Invoke().FirstOrDefault();

            if (command == null)
            {
                return null;
            }

            return command.Properties["Source"].Value.ToString();
        }

        /// <summary>
        /// Static description of one runtime candidate; it is only read after construction.
        /// </summary>
        private class ScriptingRuntime
        {
            public ScriptingRuntime(string name, string path, string versionCommand, string executeCommand = null, bool minimal = false)
            {
                Name = name;
                Path = path;
                VersionCommand = versionCommand;
                ExecuteCommand = executeCommand;
                Minimal = minimal;
            }

            public string Name { get; set; }
            public string Path { get; set; }
            public string VersionCommand { get; set; }
            public string ExecuteCommand { get; set; }
            public bool Minimal { get; set; } = false;

        }

    }
}
