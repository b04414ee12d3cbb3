/*
 * Starts a new instance of the given or piped terminal through the terminal service, then writes
 * the returned instance to the pipeline, once for each input object.
 */
using System.Management.Automation;
using PowerShellUniversal;

namespace UniversalAutomation
{
    [Cmdlet(VerbsLifecycle.Start, "PSUTerminalInstance")]
    public class StartTerminalInstanceCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true)]
        public Terminal Terminal { get; set; }

        protected override void ProcessRecord()
        {
            var client = GetService<ITerminalService>();
            var instance = client.StartTerminalInstanceAsync(Terminal).ToResult();
            WriteObject(instance);
        }
    }
}
