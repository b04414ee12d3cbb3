using Elsa.Workflows;

namespace PowerShellUniversal.Workflows;

/// <summary>
/// Read-only live-state model of a runtime Elsa workflow instance.
/// </summary>
public class WorkflowVisualizationModel
{
    public string InstanceId { get; set; } = string.Empty;
    public string WorkflowName { get; set; } = string.Empty;
    public WorkflowStatus Status { get; set; }
    public WorkflowSubStatus SubStatus { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Null while the instance has not finished.
    /// </summary>
    public DateTimeOffset? FinishedAt { get; set; }

    /// <summary>
    /// Error at the instance level.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Nodes and Edges start empty rather than null, so an instance with no activities yields an
    /// empty graph.
    /// </summary>
    public List<ActivityVisualizationNode> Nodes { get; set; } = new();
    public List<ActivityVisualizationEdge> Edges { get; set; } = new();
}
