/*
 * Stops each given or piped terminal instance through the terminal service and writes nothing to
 * the pipeline.
 */
using System.Management.Automation;
using PowerShellUniversal;

namespace UniversalAutomation
{
    [Cmdlet(VerbsLifecycle.Stop, "PSUTerminalInstance")]
    public class StopTerminalInstanceCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true)]
        public TerminalInstance TerminalInstance { get; set; }

        protected override void ProcessRecord()
        {
            var client = GetService<ITerminalService>();
            client.StopTerminalInstanceAsync(TerminalInstance).ToResult();
        }
    }
}
