/*
 * Holds the data for one activity node of a visualization graph: identity, type, display name,
 * runtime status and timing, drawing position and size, optional script path, string properties,
 * error text and an optional child job id.
 */
using Elsa.Workflows;

namespace PowerShellUniversal.Workflows;

/// <summary>
/// A single activity node in the visualization graph.
/// </summary>
public class ActivityVisualizationNode
{
    public string NodeId { get; set; } = string.Empty;
    public string ActivityId { get; set; } = string.Empty;
    public string TypeName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public ActivityStatus Status { get; set; }
    public bool IsContainer { get; set; }

    public int Depth { get; set; }

    public int PositionIndex { get; set; }

    /// <summary>
    /// Both timestamps are nullable, so a node that has not started or finished leaves them unset.
    /// </summary>
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }

    public double X { get; set; }

    public double Y { get; set; }

    /// <summary>
    /// A node is 200 wide and 72 high unless something else sets these values.
    /// </summary>
    public double Width { get; set; } = 200;
    public double Height { get; set; } = 72;

    public string? ScriptPath { get; set; }

    public Dictionary<string, string> ActivityProperties { get; set; } = new();

    /// <summary>
    /// Error at the node level.
    /// </summary>
    public string? ErrorMessage { get; set; }

    public long? ChildJobId { get; set; }
}
