/*
 * Turns the configuration file watcher back on by calling EnableAsync on its service; nothing is
 * written to the pipeline.
 */
using System.Management.Automation;

namespace PowerShellUniversal
{
    [Cmdlet(VerbsLifecycle.Resume, "PSUFileWatcher")]
    public class ResumeFileWatcherCommand : GrpcCommand
    {
        protected override void ProcessRecord()
        {
            GetService<IConfigurationSystemWatcher>().EnableAsync().ToResult();
        }
    }
}
