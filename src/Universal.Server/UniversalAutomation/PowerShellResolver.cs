/*
 * Finds the PowerShell and Python executables on this machine and matches a name or version
 * pattern to a stored execution environment. GetInstalledVersions works through a fixed list of
 * executable names. It locates each one with PowerShell's Get-Command, runs it with version
 * arguments and records the output. On Windows it also scans Program Files for the
 * highest-numbered preview install, then adds fixed named entries. GetPowerShellVersion instead
 * reads environments from the database and matches them with a glob turned into a regex.
 * WindowsCompatEnabled reads powershell.config.json from the hosting PowerShell's home folder.
 */
using PowerShellUniversal;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UniversalAutomation
{
    public class PowerShellResolver : IPowerShellResolver
    {
        private readonly IDatabase _database;
        private readonly ILogger _logger;
        /// <summary>
        /// Runs pwsh with no logo or profile, so its standard output holds just the version text
        /// that GetVersion returns.
        /// </summary>
        private const string PowerShellVersionArguments = "-NoLogo -NoProfile -Command \"& { $PSVersionTable.PSVersion.ToString() }\"";
        private const string PythonVersionArguments = "-V";
        /// <summary>
        /// Copied into ExecutionEnvironment.Arguments for the Python entries only; the PowerShell
        /// entries leave Arguments null.
        /// </summary>
        private const string PythonExecuteArguments = "{scriptPath}";

        /// <summary>
        /// Entries are probed top to bottom. If two names resolve to the same file, the duplicate
        /// check in GetInstalledVersions keeps the first, so order decides which Name and Arguments
        /// that file is listed with.
        /// </summary>
        private static readonly ScriptingRuntime[] PowerShellRuntimes = new[]
        {
            new ScriptingRuntime("PowerShell", "pwsh.exe", PowerShellVersionArguments),
            new ScriptingRuntime("PowerShell", "pwsh.so", PowerShellVersionArguments),
            new ScriptingRuntime("PowerShell", "pwsh", PowerShellVersionArguments),
            new ScriptingRuntime("Python", "python.exe", PythonVersionArguments, PythonExecuteArguments, minimal: true),
            new ScriptingRuntime("Python", "python", PythonVersionArguments, PythonExecuteArguments, minimal: true),
        };

        public PowerShellResolver(IDatabase database, ILogger<PowerShellResolver> logger)
        {
            _database = database;
            _logger = logger;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);

        /// <summary>
        /// Returns false off Windows. On Windows it returns true unless the config file exists and
        /// sets DisableImplicitWinCompat to true; a missing file or a missing key both count as
        /// enabled.
        /// </summary>
        public bool WindowsCompatEnabled()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return false;
            }

            using (var ps = PowerShell.Create())
            {
                // First throws if the script returns nothing, so a runspace without $PSHome fails
                // here instead of returning a value.
                var pwshHome = ps.AddScript("$PSHome").Invoke<string>().First();
                var configPath = System.IO.Path.Combine(pwshHome, "powershell.config.json");

                if (!System.IO.File.Exists(configPath))
                {
                    return true;
                }

                var json = System.IO.File.ReadAllText(configPath);
                var jObj = JsonConvert.DeserializeObject<JObject>(json);

                if (jObj["DisableImplicitWinCompat"] == null)
                {
                    return true;
                }

                // For example, a config containing "DisableImplicitWinCompat": true makes this
                // return false.
                return !(jObj["DisableImplicitWinCompat"].Value<bool>());
            }
        }

        public ExecutionEnvironment GetPowerShellVersion(string specifier)
        {
            var versions = _database.ExecutionEnvironments.ToArray();

            // Regex.Escape turns ? and * into \? and \*, and these are then replaced by . and .*;
            // the anchors force a whole-string match. For example, "7.*" becomes ^7\..*$, which
            // matches the Version "7.4.1" but not "17.4".
            string globExpression = "^" + Regex.Escape(specifier).Replace("\\?", ".").Replace("\\*", ".*") + "$";

            // Names are checked across every environment before any version, so a name match wins
            // even over an earlier item that would match by version.
            foreach (var item in versions)
            {
                if (item.Name != null && Regex.IsMatch(item.Name, globExpression))
                {
                    return item;
                }
            }
            
            foreach (var item in versions)
            {
                if (item.Version != null && Regex.IsMatch(item.Version, globExpression))
                {
                    return item;
                }
            }

            // Reached only when nothing in the database matched. It returns an unsaved entry with
            // the same Name and Path as the fixed entry that GetInstalledVersions lists.
            if (specifier == "Agent")
            {
                return new ExecutionEnvironment
                {
                    Name = "PowerShell 7",
                    Path = "PowerShell 7"
                };
            }

            return null;
        }

        public IEnumerable<ExecutionEnvironment> GetInstalledVersions()
        {
            var results = new List<ExecutionEnvironment>();
            
            // Try to find pwsh.exe in PATH
            foreach (var runtime in PowerShellRuntimes)
            {
                // Null when Get-Command finds nothing under this name.
                var runtimePath = GetFullPath(runtime.Path);

                if (runtimePath == null)
                {
                    // Couldn't find on PATH; ignore
                    continue;
                }

                if (runtimePath.StartsWith("/mnt"))
                {
                    // Don't list WSL installations since they can be a bit heavy and not help any
                    continue;
                }

                // The comparison ignores case, so the same file reached through differently cased
                // paths is listed once.
                if (results.Any(m => m.Path.Equals(runtimePath, StringComparison.OrdinalIgnoreCase)))
                {                    
                    // Already checked
                    continue;
                }
                
                try
                {
                    var version = GetVersion(runtimePath, runtime);

                    // The version is the raw standard output, trailing newline included. For
                    // Python, whose -V output begins with "Python", the runtime name is removed
                    // from the text so it does not appear twice in Name.
                    results.Add(new ExecutionEnvironment
                    {
                        Name = runtime.Name + " " + version.Replace(runtime.Name, string.Empty),
                        Path = runtimePath,
                        Version = version,
                        Arguments = runtime.ExecuteCommand,
                        Minimal = runtime.Minimal
                    });
                }
                catch (Exception ex) // Don't add the version that we can't access
                {
                    _logger.LogWarning(ex, "Failed to get version information.");
                } 

            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Try to find pwsh.exe in the default PSCore location
                // https://github.com/PowerShell/PowerShell/blob/master/docs/learning-powershell/using-powershell-guide.md#powershell-core-install-package-layout
                var installLocation = FindPSCoreWindowsInstallation();

                if (installLocation != null)
                {
                    try
                    {
                        // The name is fixed because the finder only accepts folders labelled
                        // preview; Arguments and Minimal keep their defaults.
                        results.Add(new ExecutionEnvironment
                        {
                            Name = "PowerShell Preview",
                            Path = installLocation,
                            Version = GetVersion(installLocation, new ScriptingRuntime(string.Empty, installLocation, PowerShellVersionArguments))
                        });

                    }
                    catch (Exception ex) // Don't add the version that we can't access
                    {
                        _logger.LogWarning(ex, "Failed to get version information.");
                    }
                }
                
                // Added on every Windows host whatever the probes found. Path holds the same label
                // as Name instead of a file path, and no Version is set.
                results.Add(new ExecutionEnvironment
                {
                    Name = "Windows PowerShell 5.1",
                    Path = "Windows PowerShell 5.1"
                });
            }

            // Added on every platform, again with a label as Path and no Version.
            results.Add(new ExecutionEnvironment
            {
                Name = "Integrated",
                Path = "Integrated"
            });

            results.Add(new ExecutionEnvironment
            {
                Name = "PowerShell 7",
                Path = "PowerShell 7"
            });

            return results;
        }

        /// <summary>
        /// When useAlternateBitness is set, the x86 Program Files folder is searched instead of
        /// ProgramW6432. File system redirection stays off for the whole scan and is reverted in
        /// the finally block, but only if disabling it succeeded.
        /// </summary>
        private string FindPSCoreWindowsInstallation(bool useAlternateBitness = false)
        {
            // Get path to Program Files
            // Disable file system redirection for a 32-bit process on 64-bit Windows
            IntPtr ptr = IntPtr.Zero;
            bool redirectionDisabled = Wow64DisableWow64FsRedirection(ref ptr);

            try
            {
                var progFiles = useAlternateBitness
                    ? Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%")
                    : Environment.ExpandEnvironmentVariables("%ProgramW6432%");
                
                var psCoreDir = Path.Combine(progFiles, "PowerShell");

                if (!Directory.Exists(psCoreDir))
                {
                    return null;
                }

                // Picks the highest major number among folders named "<integer>-preview" that
                // contain pwsh.exe. For example, with folders 7, 6-preview and 7-preview, "7" has
                // no dash and is skipped, and 7-preview wins over 6-preview. "7.5-preview" fails
                // int.TryParse and "7-Preview" fails the case-sensitive label check, so both are
                // ignored.
                int maxVersion = -1;
                string maxVersionPath = null;
                foreach (var dir in Directory.GetDirectories(psCoreDir))
                {
                    var di = new DirectoryInfo(dir);
                    var versionDir = di.Name; // Version number or "Preview"

                    int versionNum = -1;

                    int dashIndex = versionDir.IndexOf("-");
                    if (dashIndex >= 0)
                    {
                        var versionMajor = versionDir.Substring(0, dashIndex);

                        if (int.TryParse(versionMajor, out _))
                        {
                            var versionLabel = versionDir.Substring(dashIndex + 1);

                            if (versionLabel == "preview")
                            {
                                versionNum = int.Parse(versionMajor);

                                // The strict comparison keeps the first folder found on a tie, and
                                // maxVersion only advances when the executable actually exists.
                                if (versionNum > maxVersion)
                                {
                                    var pathToExe = Path.Combine(psCoreDir, versionDir, "pwsh.exe");
                                    if (File.Exists(pathToExe))
                                    {
                                        maxVersionPath = pathToExe;
                                        maxVersion = versionNum;
                                    }
                                }
                            }
                        }
                    }
                }

                if (string.IsNullOrEmpty(maxVersionPath))
                {
                    return null;
                }

                return maxVersionPath;
            }
            finally
            {
                if (redirectionDisabled)
                {
                    Wow64RevertWow64FsRedirection(ptr);
                }
            }
        }

        /// <summary>
        /// Starts the executable with the runtime's version arguments and returns everything it
        /// wrote to standard output, untrimmed. Reading to the end before WaitForExit matters: a
        /// child that fills the pipe buffer would otherwise block while this thread waits for it to
        /// exit. Start failures throw to the caller, whose catch logs them and skips the runtime.
        /// </summary>
        private static string GetVersion(string fileName, ScriptingRuntime runtime)
        {
            var process = new ProcessStartInfo();
            process.FileName = fileName;
            process.Arguments = runtime.VersionCommand;
            process.RedirectStandardOutput = true;
            process.UseShellExecute = false;
            process.CreateNoWindow = true;

            using (var proc = new Process())
            {
                proc.StartInfo = process;
                proc.Start();

                var output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Runs Get-Command in a fresh runspace and returns the Source of the first match, which
        /// for an application is its full path. Returns null when nothing matches.
        /// </summary>
        private static string GetFullPath(string fileName)
        {
            using (var ps = PowerShell.Create())
            {
                ps.AddCommand("Get-Command")
                    .AddParameter("Name", fileName);

                var result = ps.Invoke();
                var foundFile = result.FirstOrDefault();
                if (foundFile == null)
                {
                    return null;
                }

                return foundFile.Properties["Source"].Value.ToString();
            }
            
        }

        /// <summary>
        /// Describes one probe: the display name, the file to look up, the arguments that print its
        /// version, the arguments stored for running scripts, and a Minimal flag copied onto the
        /// resulting environment.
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
            public bool Minimal { get; set; }
        }
    }
}
