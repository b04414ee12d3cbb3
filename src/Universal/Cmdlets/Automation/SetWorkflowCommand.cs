/*
 * Updates a stored workflow found by Id, or by the Id of a workflow piped in. Only the properties
 * explicitly bound on the command line are changed, and omitted ones keep their stored values. The
 * changed model is saved through the workflow model service, and the updated result is written
 * out.
 */
using PowerShellUniversal;
using PowerShellUniversal.Models.Workflows;
using System;
using System.Management.Automation;
using System.Net.Http;
using PowerShellUniversal.Platform;

namespace Universal.Cmdlets.Automation
{
    [Cmdlet(VerbsCommon.Set, "PSUWorkflow")]
    public class SetWorkflowCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }
        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "Workflow")]
        public Workflow Workflow { get; set; }

        [Parameter]
        public string Name { get; set; }
        [Parameter]
        public string Description { get; set; }
        [Parameter]
        public string Module { get; set; }
        [Parameter]
        public string ReadPermission { get; set; }

        protected override void ProcessRecord()
        {
            var repository = this.GetService<IModelService<Workflow>>();

            // In the Workflow set only the piped object's Id is used; its other property values
            // are not applied.
            if (ParameterSetName == "Workflow")
            {
                Id = Workflow.Id;
            }

            var model = repository.Get(Id).ToResult();

            // A missing workflow ends in an exception before any change is made.
            if (model == null)
            {
                throw new Exception($"Workflow with name {Name} not found.");
            }

            // A bound but null or empty Name is rejected, while Description, Module and
            // ReadPermission may be bound to null or empty to clear them.
            if (MyInvocation.BoundParameters.ContainsKey(nameof(Name)))
            {
                if (string.IsNullOrEmpty(Name))
                {
                    throw new Exception("Trigger name must not be null");
                }
                else
                {
                    model.Name = Name;
                }
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(Description)))
            {
                model.Description = Description;
            }
            if (MyInvocation.BoundParameters.ContainsKey(nameof(Module)))
            {
                model.Module = Module;
            }
            if (MyInvocation.BoundParameters.ContainsKey(nameof(ReadPermission)))
            {
                model.ReadPermission = ReadPermission;
            }

            // The object written is the one UpdateAsync returned, not the local model.
            model = repository.UpdateAsync(model).ToResult();

            WriteObject(model);
        }
    }
}
