/*
 * Models a node in a designer step tree whose nested steps hang off both its outcome branches and
 * ChildSteps; each instance gets a new random Id.
 */
namespace PowerShellUniversal.Workflows;

public class DesignerStep
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string TypeName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Keys ignore case, so "Path" and "path" refer to one entry.
    /// </summary>
    public Dictionary<string, string> InputValues { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> InputModes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<DesignerBranch> Branches { get; set; } = new();
    public List<DesignerStep> ChildSteps { get; set; } = new();
}
