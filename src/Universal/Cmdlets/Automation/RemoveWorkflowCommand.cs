/*
 * Deletes a stored workflow through the model service, given either a Workflow object, bound
 * directly or piped, or its numeric Id. Each delete runs only after ShouldProcess agrees.
 */
using PowerShellUniversal.Models.Workflows;
using PowerShellUniversal;
using Serilog.Context;
using System.Collections.Generic;
using System.Management.Automation;
using PowerShellUniversal.Platform;

namespace Universal.Cmdlets.Automation
{
    /// <summary>
    /// With ConfirmImpact High, confirmation is requested by default.
    /// </summary>
    [Cmdlet(VerbsCommon.Remove, "PSUWorkflow", DefaultParameterSetName = "All", SupportsShouldProcess = true, ConfirmImpact = ConfirmImpact.High)]
    public class RemoveWorkflowCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Workflow", ValueFromPipeline = true, Position = 0)]
        public Workflow Workflow { get; set; }

        /// <summary>
        /// Position 0 is shared with Workflow; they sit in separate parameter sets, so only one
        /// binds per call.
        /// </summary>
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        protected override void ProcessRecord()
        {
            var repository = GetService<IModelService<Workflow>>();

            // For the Id set the stored workflow is fetched first, then that instance is deleted.
            if (ParameterSetName == "Id")
            {
                var actualWorkflow = repository.Get(Id).ToResult();
                // The prompt names the requested Id, not the fetched workflow.
                if (ShouldProcess($"Workflow {Id}", "Remove"))
                {
                    repository.DeleteAsync(actualWorkflow).ToResult();
                }
            }
            else
            {
                // The prompt target is the workflow's string form.
                if (ShouldProcess($"{Workflow}", "Remove"))
                {
                    // ProcessRecord runs once per piped workflow, so each one gets its own prompt
                    // and delete.
                    repository.DeleteAsync(Workflow).ToResult();
                }
            }
        }
    }
}
