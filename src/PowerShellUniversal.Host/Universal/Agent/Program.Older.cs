/*
 * Parses the command-line flags into Options and starts exactly one agent mode through
 * AgentService, passing it the port, parent process id and client port. The flags are tested in a
 * fixed order: dashboard, job, api, terminal, security. The first flag that is set wins, and if
 * none is set nothing is started. Only job mode sets up the global Serilog logger before it
 * starts.
 */
using CommandLine;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using UniversalHost;

namespace Universal.Agent;

/// <summary>
/// Command-line flags. Numeric options that are left out stay 0, and mode switches that are left
/// out stay false.
/// </summary>
public class Options
{
    [Option('p', "parentProcess", Required = false, HelpText = "Parent process that started this process.")]
    public int ParentProcess { get; set; }

    [Option("port", Required = false, HelpText = "Port of the dashboard proxy.")]
    public int Port { get; set; }

    [Option("clientPort", Required = false, HelpText = "Port of the client service.")]
    public int ClientPort { get; set; }

    [Option("api", Required = false, HelpText = "Run agent as an API server.")]
    public bool Api { get; set; }

    [Option("dashboard", Required = false, HelpText = "Run agent as a dashboard server.")]
    public bool Dashboard { get; set; }

    [Option("job", Required = false, HelpText = "Run agent as a job.")]
    public bool Job { get; set; }

    [Option("security", Required = false, HelpText = "Run agent as a security server.")]
    public bool Security { get; set; }

    [Option("terminal", Required = false, HelpText = "Run agent as a terminal.")]
    public bool Terminal { get; set; }

    [Option("debug", Required = false, HelpText = "Run agent in debug mode.")]
    public bool Debug { get; set; }
}

public class Program
{
    public static void Main(string[] args)
    {
        // The lambda only runs when parsing succeeds, so bad arguments never reach AgentService.
        Parser.Default.ParseArguments<Options>(args)
            .WithParsed(o =>
                {
                    if (o.Dashboard)
                    {
                        AgentService.StartDashboard(o.Port, o.ParentProcess, o.ClientPort);
                    }
                    else if (o.Job)
                    {
                        var config = new LoggerConfiguration();
                        // The initializer overrides the constructor value, so the effective
                        // minimum level is Verbose.
                        var levelSwitch = new LoggingLevelSwitch(LogEventLevel.Information) { MinimumLevel = LogEventLevel.Verbose };
                        config.MinimumLevel.ControlledBy(levelSwitch);
                        // Without debug the logger has no sinks, so log events are dropped.
                        if(o.Debug)
                        {
                            // Writes to the console and also to the temp folder, e.g. psu.5000.txt
                            // for port 5000. Each file is capped at 1024³ = 1,073,741,824 bytes,
                            // and 31 files are kept.
                            config.WriteTo.Console().WriteTo.Logger(x => x.WriteTo.File(Path.Combine(Path.GetTempPath(), $"psu.{o.Port}.txt"), LogEventLevel.Verbose, 
                            "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", 
                            fileSizeLimitBytes: 1024 * 1024 * 1024, 
                            retainedFileCountLimit: 31, shared: false));
                        }
                        // This assignment must come before the Log call and StartJob so they use
                        // this configuration.
                        Log.Logger = config.CreateLogger();

                        // Start the job service
                        Log.Information("Starting job...");
                        AgentService.StartJob(o.Port, o.ParentProcess, o.Debug, o.ClientPort);
                    }
                    else if (o.Api)
                    {
                        AgentService.StartApi(o.Port, o.ParentProcess, o.ClientPort);
                    }
                    else if (o.Terminal)
                    {
                        AgentService.StartTerminal(o.Port, o.ParentProcess, o.ClientPort);
                    }
                    else if (o.Security)
                    {
                        AgentService.StartSecurity(o.Port, o.ParentProcess, o.ClientPort);
                    }
                }
            );
    }
}
