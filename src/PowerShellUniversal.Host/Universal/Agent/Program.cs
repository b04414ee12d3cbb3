using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text.Json;
using CommandLine;
using Microsoft.Extensions.Logging;
using Microsoft.PowerShell;
using Serilog.Events;
using UniversalHost;

namespace Universal.Agent
{
    public class Program
    {
        /// <summary>
        /// Special modes are checked before logging is configured, so they run without the Serilog
        /// file sink.
        /// </summary>
        public static async Task Main(string[] args)
        {
            // --ptyShell must be the first argument; the remaining arguments are handed to the
            // shell unchanged.
            if (args.FirstOrDefault()?.Equals("--ptyShell", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                Environment.ExitCode = ConsoleShell.Start(string.Empty, string.Empty, args.Skip(1).ToArray());
                return;
            }
            // Unlike the other special modes, --secretManagement is matched anywhere in the
            // argument list.
            if (IsSecretManagementHost(args))
            {
                Environment.ExitCode = StartSecretManagementHost(args);
                return;
            }
            if (args.FirstOrDefault()?.Equals("--portalWorker", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                Environment.ExitCode = await PortalWorkerHost.RunAsync();
                return;
            }

            var logPath = Environment.GetEnvironmentVariable("PSU_Agent_LogPath");
            var logLevel = Environment.GetEnvironmentVariable("PSU_Agent_LogLevel");
            var logConsole = Environment.GetEnvironmentVariable("PSU_Agent_LogConsole");

            // Handle old variables also
            if (logPath == null)
            {
                logPath = Environment.GetEnvironmentVariable("PSU_HostLogPath");
            }
            if (logLevel == null)
            {
                logLevel = Environment.GetEnvironmentVariable("PSU_HostLogLevel");
            }
            if (logConsole == null)
            {
                logConsole = Environment.GetEnvironmentVariable("PSU_HostLogConsole");
            }

            if (logPath == null)
            {
                // Default file name includes the process id and a file time, so concurrent hosts
                // never share a log file.
                logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"PowerShellUniversal", "Logs", "PowerShellHost", $"host-{Process.GetCurrentProcess().Id}-{DateTime.Now.ToFileTime()}.txt");
            }

            if (logLevel == null)
            {
                logLevel = "Information";
            }

            if (logConsole == null)
            {
                logConsole = "false";
            }

            // An unrecognised level name, such as a typo, falls back to Information rather than
            // failing startup.
            if (!Enum.TryParse<LogEventLevel>(logLevel, true, out var eventLogLevel))
            {
                eventLogLevel = LogEventLevel.Information;
            }

            var expandedLogPath = Environment.ExpandEnvironmentVariables(logPath);

            var serilogConfig = new Serilog.LoggerConfiguration()
                         .MinimumLevel.Is(eventLogLevel)
                         .WriteTo.Sink(new host.LazyFileSink(expandedLogPath));

            // Only a value parsing as true (case-insensitive) enables the console; anything else
            // keeps file-only logging.
            if (bool.TryParse(logConsole, out var writeToConsole) && writeToConsole)
            {
                serilogConfig = Serilog.ConsoleLoggerConfigurationExtensions.Console(serilogConfig.WriteTo, outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
            }

            Serilog.Log.Logger = serilogConfig
                         .Enrich.FromLogContext()
                         .CreateLogger();

            var loggerFactory = Serilog.SerilogLoggerFactoryExtensions.AddSerilog(new LoggerFactory(), Serilog.Log.Logger);
            ILogger msLogger = loggerFactory.CreateLogger("Agent");

            // Logs every assembly load with its load context at Debug level, to diagnose which
            // context resolved a dependency.
            AppDomain.CurrentDomain.AssemblyLoad += (_, loadArgs) => 
            { 
                msLogger.LogDebug($"Loaded into load context {AssemblyLoadContext.GetLoadContext(loadArgs.LoadedAssembly)}: {loadArgs.LoadedAssembly}");
            };

            var app = new Agent.App(msLogger);
            await app.RunAsync(args);

            // Flushes buffered events; this only runs once RunAsync returns.
            Serilog.Log.CloseAndFlush();
        }

        private static bool IsSecretManagementHost(string[] args)
        {
            return args.Any(arg => arg.Equals("--secretManagement", StringComparison.OrdinalIgnoreCase));
        }

        private static int StartSecretManagementHost(string[] args)
        {
            // Set for this process so the spawned PowerShell console inherits a bypassed execution
            // policy.
            Environment.SetEnvironmentVariable("PSExecutionPolicyPreference", "Bypass", EnvironmentVariableTarget.Process);
            var pwshArgs = args.Where(arg => !arg.Equals("--secretManagement", StringComparison.OrdinalIgnoreCase)).ToArray();

            // Adds -s (read commands from stdin) plus -NoLogo and -NoProfile unless the caller
            // already passed -s.
            if (!pwshArgs.Any(arg => arg.Equals("-s", StringComparison.OrdinalIgnoreCase)))
            {
                var scriptArgs = new List<string> { "-s", "-NoLogo", "-NoProfile" };
                scriptArgs.AddRange(pwshArgs);
                pwshArgs = scriptArgs.ToArray();
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var hasExecutionPolicyArg = pwshArgs.Any(arg =>
                    arg.Equals("-ExecutionPolicy", StringComparison.OrdinalIgnoreCase));
                if (!hasExecutionPolicyArg)
                {
                    // Only added on Windows, and only when the caller did not choose an execution
                    // policy.
                    pwshArgs = new[] { "-ExecutionPolicy", "Bypass" }.Concat(pwshArgs).ToArray();
                }
            }

            return ConsoleShell.Start(string.Empty, string.Empty, pwshArgs);
        }
        
        /// <summary>
        /// Search order differs: Windows tries the runtimes folder first, other platforms try the
        /// base directory first.
        /// </summary>
        private static void SetGrpcNativePath()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var artifactPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtimes", RuntimeInformation.RuntimeIdentifier, "native", "grpc_csharp_ext.x64.dll");
                if (File.Exists(artifactPath))
                {
                    Environment.SetEnvironmentVariable("GRPC_CSHARP_EXT_OVERRIDE_LOCATION", artifactPath, EnvironmentVariableTarget.Process);
                    return;
                }
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "grpc_csharp_ext.x64.dll");
                if (File.Exists(path))
                {
                    Environment.SetEnvironmentVariable("GRPC_CSHARP_EXT_OVERRIDE_LOCATION", path, EnvironmentVariableTarget.Process);
                    return;
                }
            }
            else
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "grpc_csharp_ext.x64.so");
                if (File.Exists(path))
                {
                    Environment.SetEnvironmentVariable("GRPC_CSHARP_EXT_OVERRIDE_LOCATION", path, EnvironmentVariableTarget.Process);
                    return;
                }
                var artifactPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtimes", RuntimeInformation.RuntimeIdentifier, "native", "grpc_csharp_ext.x64.so");
                if (File.Exists(artifactPath))
                {
                    Environment.SetEnvironmentVariable("GRPC_CSHARP_EXT_OVERRIDE_LOCATION", artifactPath, EnvironmentVariableTarget.Process);
                    return;
                }
            }
            
        }
    }
}
