/*
 * Defines a cmdlet that deletes a system event through Client, identified either by a piped
 * SystemEvent object or by its numeric Id.
 */
using PowerShellUniversal;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet("Remove","PSUSystemEvent",DefaultParameterSetName="All",ConfirmImpact = ConfirmImpact.High)]
    public class RemoveSystemEVentCommand:RemoteCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "SystemEvent",ValueFromPipeline =true, Position =0)]
        public SystemEvent SystemEvent { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        protected override void ProcessRecord()
        {
            if (ParameterSetName == "Id")
            {
                // Only the Id is filled in on a new SystemEvent, and the call's result is
                // discarded.
                Client.RemoveSystemEvent(new SystemEvent() { Id = Id }).ToResult();
            }
            else
            {
                Client.RemoveSystemEvent(SystemEvent).ToResult();
            }
        }
    }
}
