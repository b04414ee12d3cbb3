/*
 * Holds a tree of workflow steps. Each step keeps its input values and input modes under
 * case-insensitive keys, plus child steps, an optional X/Y position and branches. Each branch
 * carries its own list of steps, so steps and branches nest recursively.
 */
using System;
using System.Collections.Generic;

namespace PowerShellUniversal.Workflows;

public class DesignerStep
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string TypeName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Keys match regardless of case, so "Name" and "name" address the same entry.
    /// </summary>
    public Dictionary<string, string> InputValues { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> InputModes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<DesignerBranch> Branches { get; set; } = new();
    public List<DesignerStep> ChildSteps { get; set; } = new();
    public DesignerPosition? Position { get; set; }
}

public sealed record DesignerPosition(double X, double Y);

public class DesignerBranch
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Defaults to the same text as TrueOutcome.
    /// </summary>
    public string Outcome { get; set; } = "True";
    public List<DesignerStep> Steps { get; set; } = new();

    public bool ContinueAfterDecision { get; set; } = true;

    /// <summary>
    /// Returns Outcome unchanged.
    /// </summary>
    public string GetEffectiveOutcome() => Outcome;
    public const string DoneOutcome = "Done";
    public const string TrueOutcome = "True";
    public const string FalseOutcome = "False";
}
