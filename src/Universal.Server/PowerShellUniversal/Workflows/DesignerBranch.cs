/*
 * Models one branch of a designer step: an outcome label (True by default), the steps grouped
 * under it, and a new random Id for each instance.
 */
namespace PowerShellUniversal.Workflows;

public class DesignerBranch
{
    public const string DoneOutcome  = "Done";
    public const string TrueOutcome  = "True";
    public const string FalseOutcome = "False";

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Outcome { get; set; } = TrueOutcome;
    public List<DesignerStep> Steps { get; set; } = new();

    public bool ContinueAfterDecision { get; set; } = true;

    public string GetEffectiveOutcome() => Outcome;
}
