using PowerShellUniversal.Workflows;

namespace Universal.Tests.Workflows;

/// <summary>
/// A repository of three scripts and the designer's steps of a workflow over them: check.ps1, then
/// a decision on its output (greater than 3) leading to big.ps1 (True) or small.ps1 (False).
/// </summary>
internal static class WorkflowRepository
{
    public static readonly Dictionary<string, string> Files = new()
    {
        [".universal/scripts.ps1"] = "New-PSUScript -Name 'check.ps1' -Path 'check.ps1'\nNew-PSUScript -Name 'big.ps1' -Path 'big.ps1'\nNew-PSUScript -Name 'small.ps1' -Path 'small.ps1'\n",
        ["check.ps1"] = "5",
        ["big.ps1"] = "'big'",
        ["small.ps1"] = "'small'"
    };

    public static List<DesignerStep> CheckThenBranch() => new()
    {
        new DesignerStep { TypeName = "PSU.Script.check.ps1" },
        new DesignerStep
        {
            TypeName = WorkflowDesignerService.FlowDecisionTypeName,
            InputValues = { ["Condition"] = "($PreviousActivity.Output | Select-Object -First 1) -gt 3" },
            InputModes = { ["Condition"] = "PowerShell" },
            Branches =
            {
                new DesignerBranch { Outcome = "True", Steps = { new DesignerStep { TypeName = "PSU.Script.big.ps1" } } },
                new DesignerBranch { Outcome = "False", Steps = { new DesignerStep { TypeName = "PSU.Script.small.ps1" } } }
            }
        }
    };
}
