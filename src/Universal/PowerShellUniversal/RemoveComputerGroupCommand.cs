/*
 * Deletes a computer group through the model service, given either a group object, which may be
 * piped, or an Id; ConfirmImpact High makes PowerShell prompt before each deletion unless
 * confirmation is turned off.
 */
using System.Management.Automation;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal
{
    [Cmdlet(VerbsCommon.Remove, "PSUComputerGroup", DefaultParameterSetName = "All", SupportsShouldProcess = true, ConfirmImpact = ConfirmImpact.High)]
    public class RemoveComputerGroupCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "ComputerGroup", ValueFromPipeline = true, Position = 0)]
        public ComputerGroup ComputerGroup { get; set; }
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        protected override void ProcessRecord()
        {
            var modelService = GetService<IModelService<ComputerGroup>>();

            if (ParameterSetName == "Id")
            {
                // The Id path fetches the group first so the prompt can show its name, and the
                // fetched object is what gets deleted.
                var group = modelService.Get(Id).ToResult();

                if (ShouldProcess(group.Name, "Remove computer group"))
                {
                    modelService.DeleteAsync(group).ToResult();
                }
            }
            else if (ShouldProcess(ComputerGroup.Name, "Remove computer group"))
            {
                modelService.DeleteAsync(ComputerGroup).ToResult();
            }
        }
    }
}
