/*
 * Builds a WorkflowParameter from the given name, default value, required switch and help text,
 * and writes it to the pipeline without contacting any service.
 */
using System.Management.Automation;
using PowerShellUniversal;

namespace Universal.Cmdlets.Automation
{
    [Cmdlet(VerbsCommon.New, "PSUWorkflowParameter")]
    public class NewWorkflowParameterCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        [Parameter]
        public string DefaultValue { get; set; }

        [Parameter]
        public SwitchParameter Required { get; set; }

        [Parameter]
        public string HelpText { get; set; }

        protected override void ProcessRecord()
        {
            var workflowParameter = new WorkflowParameter()
            {
                Name = Name,
                DefaultValue = DefaultValue,
                Required = Required,
                HelpText = HelpText
            };

            // The object is only written, so it can be collected into the list that
            // New-PSUWorkflow takes as -WorkflowParameters.
            WriteObject(workflowParameter);
        }
    }
}
