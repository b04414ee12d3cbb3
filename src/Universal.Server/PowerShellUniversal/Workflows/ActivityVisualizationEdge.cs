namespace PowerShellUniversal.Workflows;

/// <summary>
/// A connection between two nodes in the visualization graph.
/// </summary>
public class ActivityVisualizationEdge
{
    /// <summary>
    /// Both ids refer to NodeId values in the same graph.
    /// </summary>
    public string SourceNodeId { get; set; } = string.Empty;
    public string TargetNodeId { get; set; } = string.Empty;

    public string? Label { get; set; }
}
