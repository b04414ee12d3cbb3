using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal.Workflows;

/// <summary>
/// Builds workflow diagram view models from execution data.
/// </summary>
public interface IWorkflowVisualizerService
{
    /// <summary>
    /// Gets a diagram visualization for a workflow and optional job.
    /// </summary>
    /// <param name="workflowName">The workflow name.</param>
    /// <param name="jobId">Optional PowerShell job identifier.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The diagram data.</returns>
    Task<WorkflowVisualizationModel> GetVisualizationAsync(string workflowName, long jobId, CancellationToken cancellationToken = default);
}
