/*
 * Deletes an AI agent, given either the agent object, usually piped in, or its numeric id. For an
 * id, the agent is first loaded through the model service and then deleted. Each deletion is gated
 * by ShouldProcess, and with ConfirmImpact High it prompts by default.
 */
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet("Remove", "PSUAiAgent", DefaultParameterSetName = "All", SupportsShouldProcess = true, ConfirmImpact = ConfirmImpact.High)]
    public class RemoveAiAgentCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "AiAgent", ValueFromPipeline = true, Position = 0)]
        public AiAgent AiAgent { get; set; } = null!;
        
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }
        
        protected override void ProcessRecord()
        {
            var modelService = GetService<IModelService<AiAgent>>();
            if (ParameterSetName == "Id")
            {
                var agent = modelService.Get(Id).ToResult();
                // The lookup by id runs before the ShouldProcess prompt, so it happens even when
                // the user declines.
                if (ShouldProcess(Id.ToString()))
                    modelService.DeleteAsync(agent).ToResult();
            }
            else
            {
                if (ShouldProcess(AiAgent?.ToString()))
                    modelService.DeleteAsync(AiAgent).ToResult();
            }
        }
    }
}
