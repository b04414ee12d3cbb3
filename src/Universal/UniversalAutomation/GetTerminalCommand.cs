/*
 * Returns terminal definitions from the generic terminal model service: one by Id, or all of them
 * when no Id is given.
 */
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUTerminal", DefaultParameterSetName = "All")]
    public class GetTerminalCommand : GrpcCommand
    {
        [Parameter(
            Mandatory = true,
            ParameterSetName = "Id",
            Position = 0)]
        public long Id {get; set;}

        protected override void EndProcessing()
        {
            var service = GetService<IModelService<Terminal>>();

            // Any set other than Id, including the default All, returns the full list, written
            // item by item.
            if (ParameterSetName == "Id")
            {
                WriteObject(service.Get(Id).ToResult(), true);
            }
            else
            {
                WriteObject(service.GetAll().ToResult(), true);
            }
        }
    }
}
