/*
 * Pauses the configuration file watcher by calling DisableAsync on its service; the Resume cmdlet
 * calls EnableAsync on the same service.
 */
using System.Management.Automation;

namespace PowerShellUniversal
{
    [Cmdlet(VerbsLifecycle.Suspend, "PSUFileWatcher")]
    public class SuspendFileWatcherCommand : GrpcCommand
    {
        protected override void ProcessRecord()
        {
            GetService<IConfigurationSystemWatcher>().DisableAsync().ToResult();
        }
    }
}
