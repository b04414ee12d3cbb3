/*
 * Pairs a script's average execution time with its success rate.
 */
using System;
using PowerShellUniversal;
using PowerShellUniversal.Components;

namespace PowerShellUniversal.Models.Automation;

public class ScriptSuccessMetrics
{
    public TimeSpan AverageExecutionTime { get; set; }
    public double SuccessRate { get; set; }
}
