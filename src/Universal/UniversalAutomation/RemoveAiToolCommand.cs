/*
 * Deletes an AI tool, given either the tool object, usually piped in, or its numeric id. For an
 * id, the tool is first loaded through the model service. The deletion itself runs without calling
 * ShouldProcess.
 */
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet("Remove", "PSUAiTool", DefaultParameterSetName = "All", ConfirmImpact = ConfirmImpact.High)]
    public class RemoveAiToolCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "AiTool", ValueFromPipeline = true, Position = 0)]
        public AiTool AiTool { get; set; } = null!;
        
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }
        
        protected override void ProcessRecord()
        {
            var modelService = GetService<IModelService<AiTool>>();
            if (ParameterSetName == "Id")
            {
                var tool = modelService.Get(Id).ToResult();
                modelService.DeleteAsync(tool).ToResult();
            }
            else
            {
                modelService.DeleteAsync(AiTool).ToResult();
            }
        }
    }
}
