using CommandLine;
using Microsoft.Extensions.Logging;
using UniversalHost;

namespace Universal.Agent
{
    /// <summary>
    /// Entry logic for agent modes: parses the command line and starts exactly one worker type
    /// chosen by the first matching switch.
    /// </summary>
    public class App
    {
        private ILogger _log;

        public App(ILogger logger)
        {
            _log = logger;
        }

        public async Task RunAsync(string[] args)
        {
            var hostLogger = new HostLogger(_log);

            // Parse failures are reported by the default parser and the lambda never runs, so
            // nothing starts and no error is logged here.
            await Parser.Default.ParseArguments<Options>(args)
                 .WithParsedAsync(async o =>
                 {
                     try 
                     {
                         // Order matters: if several mode switches are given, the first one in
                         // this chain wins and the rest are ignored.
                         if (o.Dashboard)
                         {
                             UniversalHost.AgentService.StartDashboard(o.Port, o.ParentProcess, o.ClientPort, hostLogger);
                         }
                         else if (o.Job)
                         {
                             UniversalHost.AgentService.StartJob(o.Port, o.ParentProcess, o.ClientPort, hostLogger);
                         }
                         else if (o.Api)
                         {
                             UniversalHost.AgentService.StartApi(o.Port, o.ParentProcess, o.ClientPort, hostLogger);
                         }
                         else if (o.Terminal)
                         {
                             UniversalHost.AgentService.StartTerminal(o.Port, o.ParentProcess, o.ClientPort, hostLogger);
                         }
                         else if (o.Security)
                         {
                             UniversalHost.AgentService.StartSecurity(o.Port, o.ParentProcess, o.ClientPort, hostLogger);
                         }
                         else if (o.Module)
                         {
                             UniversalHost.AgentService.StartModuleDiscovery(o.Environment, o.ClientPort, hostLogger);
                         }
                         else if (o.Test)
                         {
                             // Only the test mode is awaited; the other start calls return
                             // synchronously, so RunAsync may finish while their work runs
                             // elsewhere.
                             await UniversalHost.AgentService.StartTest(o.TestPort, o.ClientPort, hostLogger);
                         }
                         else
                         {
                             _log.LogInformation("No agent type specified.");
                         }
                     }
                     catch (Exception ex)
                     {
                         _log.LogError(ex, "Error starting agent.");
                     }
                 });
        }

    }
}
