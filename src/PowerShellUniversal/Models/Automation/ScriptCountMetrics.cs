/*
 * Holds three tallies keyed by environment, identity and computer name. Each dictionary starts
 * empty rather than null.
 */
using System.Collections.Generic;
using PowerShellUniversal;
using PowerShellUniversal.Components;

namespace PowerShellUniversal.Models.Automation;

public class ScriptCountMetrics
{
    public Dictionary<string, int> EnvironmentCounts { get; set; } = new();
    public Dictionary<string, int> IdentityCounts { get; set; } = new();
    public Dictionary<string, int> ComputerCounts { get; set; } = new();
}
