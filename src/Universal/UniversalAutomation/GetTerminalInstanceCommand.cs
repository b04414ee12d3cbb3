/*
 * Returns terminal instances through the public client, either for one terminal or across all
 * terminals, and writes each instance separately.
 */
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUTerminalInstance", DefaultParameterSetName = "All")]
    public class GetTerminalInstanceCommand : GrpcCommand
    {
        [Parameter(
            Mandatory = true,
            ParameterSetName = "Id",
            Position = 0)]
        public long Id {get; set;}

        protected override void EndProcessing()
        {
            var service = GetService<IPublicClient>();

            if (ParameterSetName == "Id")
            {
                // A Terminal is built carrying only the requested Id, the one value this call gets
                // to identify it.
                WriteObject(service.GetTerminalInstance(new Terminal {Id = Id}).ToResult(), true);
            }
            else
            {
                WriteObject(service.GetTerminalInstances().ToResult(), true);
            }
        }
    }
}
