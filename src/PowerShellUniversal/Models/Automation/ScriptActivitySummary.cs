/*
 * Summarises a script's activity: its latest job, its job count and an optional success rate.
 */
using PowerShellUniversal;
using PowerShellUniversal.Components;

namespace PowerShellUniversal.Models.Automation;

public class ScriptActivitySummary
{
    public Job LastJob { get; set; }
    public int JobCount { get; set; }
    public double? SuccessRate { get; set; }
}
