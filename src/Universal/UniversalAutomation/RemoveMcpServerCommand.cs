/*
 * Deletes an MCP server, given either the server object, usually piped in, or its numeric id. For
 * an id, the server is first loaded through the model service and then passed to DeleteAsync.
 */
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet("Remove", "PSUMcpServer")]
    public class RemoveMcpServerCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "McpServer", ValueFromPipeline = true, Position = 0)]
        public McpServer McpServer { get; set; } = null!;
        
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }
        
        protected override void ProcessRecord()
        {
            var modelService = GetService<IModelService<McpServer>>();
            if (ParameterSetName == "Id")
            {
                var server = modelService.Get(Id).ToResult();
                modelService.DeleteAsync(server).ToResult();
            }
            else
            {
                modelService.DeleteAsync(McpServer).ToResult();
            }
        }
    }
}
