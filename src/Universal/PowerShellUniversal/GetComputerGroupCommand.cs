/*
 * Reads computer groups from the model service and writes them to the pipeline enumerated,
 * returning all groups by default or a single group when an Id is supplied.
 */
using System.Management.Automation;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal
{
    [Cmdlet(VerbsCommon.Get, "PSUComputerGroup", DefaultParameterSetName = "All")]
    public class GetComputerGroupCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        protected override void EndProcessing()
        {
            var modelService = GetService<IModelService<ComputerGroup>>();

            // With no arguments the default All set is chosen.
            if (ParameterSetName == "All")
            {
                WriteObject(modelService.GetAll().ToResult(), true);
            }
            else
            {
                WriteObject(modelService.Get(Id).ToResult(), true);
            }
        }
    }
}
