/*
 * Sends one command string to the piped terminal instance through the terminal service. The
 * result's Value is written to the pipeline, and nothing is written when the service returns null.
 */
using System.Management.Automation;
using PowerShellUniversal;

namespace UniversalAutomation
{
    [Cmdlet(VerbsLifecycle.Invoke, "PSUTerminalCommand")]
    public class InvokeTerminalCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true)]
        public TerminalInstance TerminalInstance { get; set; }

        [Parameter(Mandatory = true)]
        public string Command { get; set; }

        protected override void ProcessRecord()
        {
            var result = GetService<ITerminalService>().ExecuteCommandAsync(new TerminalCommand
            {
                Command = this.Command,
                Terminal = TerminalInstance
            }).ToResult();

            // A null result writes no output rather than failing on the Value access.
            if (result != null)
            {
                WriteObject(result.Value);
            }
        }
    }
}
