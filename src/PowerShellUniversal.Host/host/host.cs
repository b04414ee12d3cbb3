/*
 * Host-side helpers. Extension methods dot-source the environment's process startup script in a
 * runspace and report its errors to the client, and a Serilog sink creates its file logger on the
 * first event. Two IHostLogger implementations write to the console or to Serilog, and a
 * PowerShell extension queues Set-Variable. SeriLogger reads the log path and level from
 * environment variables, falls back to older names and then to defaults, and installs itself as
 * Serilog's global logger.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Host.Terminal;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.File;

namespace host
{
    public static class HostExtensions
    {
        /// <summary>
        /// Returns silently when no startup script is configured or the factory is null; otherwise
        /// it borrows one runspace, runs the script there, and releases the reference by disposing
        /// it.
        /// </summary>
        public static void RunStartupScript(this PowerShellUniversal.IUDRunspaceFactory runspaceFactory, PowerShellUniversal.EnvironmentConfig environment, PowerShellUniversal.IClient universalClient)
        {
            if (!ShouldRunStartupScript(environment) || runspaceFactory == null)
                return;

            using (var runspaceRef = runspaceFactory.GetRunspace())
            {
                runspaceRef.RunStartupScript(environment, universalClient);
            }
        }

        public static void RunStartupScript(this PowerShellUniversal.RunspaceReference runspaceRef, PowerShellUniversal.EnvironmentConfig environment, PowerShellUniversal.IClient universalClient)
        {
            if (!ShouldRunStartupScript(environment))
            {
                return;
            }

            // The null check comes after the script check, so a null reference only throws when a
            // script is configured.
            if (runspaceRef == null)
            {
                throw new Exception("Failed to acquire runspace.");
            }

            using (var ps = PowerShell.Create())
            {
                runspaceRef.SetRunspace(ps);
                // Doubling single quotes escapes the path for a single-quoted PowerShell string;
                // for example, C:\it's\a.ps1 becomes '. 'C:\it''s\a.ps1''.
                var script = environment.Environment.ProcessStartupScript.Replace("'", "''");

                // Dot-sourcing runs the script in the caller's scope, so its functions and
                // variables stay in the runspace.
                ps.AddScript($". '{script}'");

                try
                {
                    ps.Invoke();

                    // Non-terminating errors are gathered into one message, each error followed by
                    // its script stack trace, and logged once.
                    if (ps.HadErrors)
                    {
                        var message = new System.Text.StringBuilder();
                        
                        foreach (var error in ps.Streams.Error)
                        {
                            message.AppendLine(error.ToString());
                            message.AppendLine(error.ScriptStackTrace);
                        }
                        
                        universalClient.Log(new PowerShellUniversal.AgentLogMessage 
                        {
                            Level = PowerShellUniversal.AgentLogLevel.Error,
                            Message = message.ToString(),
                            Scope = "User",
                            Feature = "Api"
                        });
                    }
                }
                catch (Exception ex)
                {
                    // A terminating exception is logged with its message only, and it is not
                    // rethrown.
                    universalClient.Log(new PowerShellUniversal.AgentLogMessage {
                        Level = PowerShellUniversal.AgentLogLevel.Error,
                        Message = ex.Message,
                        Scope = "User",
                        Feature = "Api"
                });
                }
            }
        }

        /// <summary>
        /// True only when the environment and its Environment are non-null and ProcessStartupScript
        /// is not null or empty.
        /// </summary>
        private static bool ShouldRunStartupScript(PowerShellUniversal.EnvironmentConfig? environment) => environment?.Environment != null && PowerShellUniversal.StringExtensions.IsNotNullOrEmpty(environment.Environment.ProcessStartupScript);
    }
    
    /// <summary>
    /// Defers creating the log file until something is logged, so a logger that never emits creates
    /// no file.
    /// </summary>
    public sealed class LazyFileSink : ILogEventSink, IDisposable
    {
        private readonly string _path;
        private volatile Serilog.ILogger _inner;
        private readonly object _lock = new();

        public LazyFileSink(string path) => _path = path;

        public void Emit(LogEvent logEvent)
        {
            // Double-checked locking: the volatile field lets later calls skip the lock once the
            // inner logger has been published.
            if (_inner is null)
            {
                lock (_lock)
                {
                    // Writes to one file with no time-based rolling, unbuffered and unshared, with
                    // a size limit of 1073741824 bytes (1 GiB) and no rolling on that limit.
                    _inner ??= new LoggerConfiguration()
                        .MinimumLevel.Verbose()
                        .WriteTo.File(_path, LogEventLevel.Verbose, "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", null, 1073741824, null, false, false, null, RollingInterval.Infinite, false, 31)
                        .CreateLogger();
                }
            }

            _inner.Write(logEvent);
        }

        /// <summary>
        /// Does nothing if no event was ever emitted, because _inner is still null.
        /// </summary>
        public void Dispose() => (_inner as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Debug messages are dropped, information and warnings go to standard output, and errors go to
    /// standard error.
    /// </summary>
    public class ConsoleLogger : IHostLogger
    {
        public void LogDebug(string message, params object[] args)
        {        
        }

        public void LogInformation(string message, params object[] args)
        {
            // Uses composite formatting, so args fill {0}-style placeholders rather than
            // Serilog-style named ones.
            Console.WriteLine(message, args);
        }

        public void LogError(string message, params object[] args)
        {
            Console.Error.WriteLine(message, args);
        }

        public void LogWarning(string message, params object[] args)
        {
            Console.WriteLine(message, args);
        }

        public void LogError(Exception ex, string message, params object[] args)
        {
            Console.Error.WriteLine(message, args);
            Console.Error.WriteLine(ex.ToString());
        }
    }

    public class SeriLogger : IHostLogger
    {
        private readonly Serilog.ILogger _logger;

        /// <summary>
        /// The newer PSU_Agent_ variables win over the older PSU_Host names, and defaults apply
        /// only when both are unset.
        /// </summary>
        public SeriLogger()
        {
            var logPath = Environment.GetEnvironmentVariable("PSU_Agent_LogPath");
            var level = Environment.GetEnvironmentVariable("PSU_Agent_LogLevel");

            if (logPath == null)
            {
                // Legacy name.
                logPath = Environment.GetEnvironmentVariable("PSU_HostLogPath");
            }

            if (level == null)
            {
                // Legacy name.
                level = Environment.GetEnvironmentVariable("PSU_HostLogLevel");
            }

            if (logPath == null)
            {
                var folder = Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData);

                logPath = Path.Combine(folder,
                    "PowerShellUniversal",
                    "Logs",
                    "PowerShellHost",
                    $"host-{Process.GetCurrentProcess().Id}-{DateTime.Now.ToFileTime()}.txt");
            }

            if (level == null)
                level = "Information";

            // Parsing ignores case, so "debug" gives Debug; an unrecognised value such as "loud"
            // falls back to Information.
            if (!Enum.TryParse<LogEventLevel>(level, true, out var level_))
            {
                level_ = LogEventLevel.Information;
            }

            // The logger's minimum level does the filtering, since the sink itself accepts
            // Verbose; environment references in the path, such as %ProgramData%, are expanded
            // first.
            _logger = new LoggerConfiguration()
                .MinimumLevel.Is(level_)
                .WriteTo.Sink(new LazyFileSink(Environment.ExpandEnvironmentVariables(logPath)), LogEventLevel.Verbose)
                .Enrich.FromLogContext()
                .CreateLogger();

            // Replaces the process-wide Serilog logger, so the most recently constructed
            // SeriLogger is the one static Serilog calls use.
            Serilog.Log.Logger = _logger;
        }

        public void LogDebug(string message, params object[] args)
        {
            _logger.Debug(message, args);
        }

        public void LogInformation(string message, params object[] args)
        {
            _logger.Information(message, args);
        }

        public void LogError(string message, params object[] args)
        {
            _logger.Error(message, args);
        }

        public void LogWarning(string message, params object[] args)
        {
            _logger.Warning(message, args);
        }

        public void LogError(Exception ex, string message, params object[] args)
        {
            _logger.Error(ex, message, args);
        }
    }
    public static class PowerShellExtensions
    {
        /// <summary>
        /// Only adds Set-Variable to the command list, so the caller must still invoke it; commands
        /// already queued would pipe into it.
        /// </summary>
        public static void SetVariable(this PowerShell powerShell, string name, object value)
        {
            powerShell
                .AddCommand("Set-Variable")
                .AddParameter("Name", name)
                .AddParameter("Value", value);
        }
    }
}
