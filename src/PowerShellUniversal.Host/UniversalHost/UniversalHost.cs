/*
 * Starts one kind of background host service per call. Each Start method first runs Initialize,
 * which rewrites PSModulePath and binds the assembly resolver, then passes the ports and logger to
 * that service's entry point. The rebuilt PSModulePath puts PSUModulePath first and drops its
 * duplicates. On runtimes with a major version below 5 it also drops entries that belong to a
 * PowerShell 7 installation. IHostLogger is the logging contract passed through every call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management.Automation;
using System.Threading.Tasks;
using PowerShellUniversal;
using PowerShellUniversal.Host;
using Serilog;
using Serilog.Events;
using UniversalAutomation;
using UniversalAutomation.Host;
using System.Text;
using PowerShellUniversal.Services;
using PowerShellUniversal.Utilities;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace UniversalHost
{
    public static class AgentService
    {
        private static void Initialize(host.IHostLogger logger)
        {
            // Get PowerShell Modules
            var psModulePath = Environment.GetEnvironmentVariable("PSModulePath") ?? "";

            // An unset PSModulePath is read as an empty string, which gives one empty entry rather
            // than none.
            var modulePaths = psModulePath.Split(Path.PathSeparator).ToList();
            // This is true when the runtime's major version is below 5, as on .NET Framework 4.x,
            // and it decides whether PowerShell 7 entries are filtered out.
            var isPowerShell5 = Environment.Version.Major < 5;
            var universalModulePath = new StringBuilder();

            //Always put the Universal module path first
            var ps7ModulePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PowerShell", "Modules");
            var psuModulePath = Environment.GetEnvironmentVariable("PSUModulePath");

            // Without PSUModulePath, an error is logged and the remaining entries keep their
            // original order, with no PowerShell 7 folder removed.
            if (psuModulePath == null)
            {
                logger.LogError("PSUModulePath not set");
            }
            else
            {
                // Exact case-insensitive matches are removed so PSUModulePath appears once, at the
                // front; a variant spelling, such as one with a trailing backslash, is not
                // matched.
                modulePaths.RemoveAll(m => m.EqualsIgnoreCase(psuModulePath));

                if (isPowerShell5)
                {
                    modulePaths.RemoveAll(m => m.EqualsIgnoreCase(ps7ModulePath));
                    universalModulePath.Append(psuModulePath);
                }
                else
                {
                    // The builder is still empty here, so inserting at position 0 gives the same
                    // result as appending.
                    universalModulePath.Insert(0, psuModulePath);
                }
            }

            foreach (var modulePath in modulePaths)
            {
                if (isPowerShell5)
                {
                    // On the older runtime each entry's expanded parent folder is tested, but the
                    // unexpanded entry is what gets appended.
                    var expandedModulePath = Environment.ExpandEnvironmentVariables(modulePath);
                    string psPath = null;

                    try
                    {
                        psPath = Path.GetDirectoryName(expandedModulePath);

                        // This skips entries inside a PowerShell 7 install, for example
                        // C:\pwsh\Modules when C:\pwsh\pwsh.dll exists.
                        if (psPath != null && File.Exists(Path.Combine(psPath, "pwsh.dll")))
                        {
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An entry whose parent folder cannot be computed is logged and left out.
                        logger.LogError(ex, "Error checking module path {0}", modulePath);
                        continue;
                    }

                    if (psPath != null)
                    {
                        var psDir = new DirectoryInfo(psPath);

                        // An entry whose parent folder is named net10.0 is also left out.
                        if (psDir.Name.EqualsIgnoreCase("net10.0"))
                        {
                            continue;
                        }
                    }
                }

                // A separator goes only between entries. With PSUModulePath C:\PSU and remaining
                // entries C:\A and C:\B, the result on Windows is C:\PSU;C:\A;C:\B.
                if (universalModulePath.Length > 0)
                {
                    universalModulePath.Append(Path.PathSeparator);
                }

                universalModulePath.Append(modulePath);
            }

            // This changes only this process's environment, so modules loaded afterwards search
            // the rebuilt path.
            Environment.SetEnvironmentVariable("PSModulePath", universalModulePath.ToString());

            logger.LogDebug("Command Line: {0}", Environment.CommandLine);
            logger.LogDebug("Process ID: {0}", Process.GetCurrentProcess().Id);
            // This logs the value read at the start, not the rebuilt one.
            logger.LogDebug("Module path: {0}", psModulePath);

            AssemblyResolver.Bind(logger);
        }

        public static void StartDashboard(int port, int parentProcessId, int universalPort, host.IHostLogger logger)
        {
            Initialize(logger);

            UniversalDashboard.Startup.Start(port, parentProcessId, universalPort, logger);
        }

        public static void StartJob(int port, int parentProcessId, int universalPort, host.IHostLogger logger)
        {
            Initialize(logger);

            try
            {
                UniversalAutomation.Host.EntryPoint universalEntryPoint = new UniversalAutomation.Host.EntryPoint(logger);
                universalEntryPoint.Start(parentProcessId, port, universalPort);
            } catch (Exception ex)
            {
                // The exception is logged here and rethrown, so the failure still reaches the
                // caller.
                logger.LogError(ex, "Exception thrown from job entry point.");

                throw;
            }
        }

        public static void StartSecurity(int port, int parentProcessId, int universalPort, host.IHostLogger logger)
        {
            Initialize(logger);

            Security.Startup.Start(port, parentProcessId, universalPort);
        }

        public static void StartApi(int port, int parentProcessId, int universalPort, host.IHostLogger logger)
        {
            Initialize(logger);

            var entryPoint = new UniversalAutomation.Host.ApiEntryPoint();
            entryPoint.Start(port, parentProcessId, universalPort, logger);
        }

        public static void StartModuleDiscovery(string environment, int universalPort, host.IHostLogger logger)
        {
            Initialize(logger);

            var entryPoint = new UniversalAutomation.Host.ModuleEntryPoint();
            entryPoint.Start(environment, universalPort);
        }

        public static void StartTerminal(int instanceId, int parentProcessId, int universalPort, host.IHostLogger logger)
        {
            Initialize(logger);

            PowerShellUniversal.Host.TerminalEntryPoint.Start(instanceId, parentProcessId, universalPort);
        }

        public static async Task StartTest(int testPort, int universalPort, host.IHostLogger logger)
        {
            Initialize(logger);

            var exec = host.TestExecutionService.StartServer(testPort, universalPort, logger);

            await exec.WaitForTest();
        }
    }
}

namespace host
{
    /// <summary>
    /// The overload that takes an Exception records the failure alongside the message; the other
    /// methods differ only by level.
    /// </summary>
    public interface IHostLogger
    {
        void LogDebug(string message, params object[] args);
        void LogInformation(string message, params object[] args);
        void LogError(string message, params object[] args);
        void LogWarning(string message, params object[] args);
        void LogError(Exception ex, string message, params object[] args);
    }
}
