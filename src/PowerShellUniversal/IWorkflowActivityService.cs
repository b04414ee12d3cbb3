/*
 * Workflow activity contract that fetches activity metadata, builds a workflow definition from a
 * request, and renders a definition string. Each result comes wrapped in a Response.
 */
using PowerShellUniversal.Models;
using PowerShellUniversal.Models.Workflows;
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal;

[ServiceContract]
public interface IWorkflowActivityService
{
    ValueTask<Response<WorkflowActivityMetadata>> GetMetadata(WorkflowActivityMetadataRequest request);
    ValueTask<Response<string>> BuildWorkflowDefinition(WorkflowActivityDefinitionBuildRequest request);
    ValueTask<Response<string>> RenderWorkflowDefinition(StringRequest definition);
}
