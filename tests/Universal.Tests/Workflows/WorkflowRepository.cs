using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Models.Workflows;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using PowerShellUniversal.Workflows;
using UniversalAutomation;

namespace Universal.Tests.Workflows;

/// <summary>
/// A repository of three scripts and the designer's steps of a workflow over them: check.ps1, then
/// a decision on its output (greater than the workflow parameter Threshold) leading to big.ps1
/// (True) or small.ps1 (False).
/// </summary>
internal static class WorkflowRepository
{
    public static readonly Dictionary<string, string> Files = new()
    {
        [".universal/scripts.ps1"] = "New-PSUScript -Name 'check.ps1' -ScriptBlock {5}\nNew-PSUScript -Name 'big.ps1' -ScriptBlock {'big'}\nNew-PSUScript -Name 'small.ps1' -ScriptBlock {'small'}\n",
        ["check.ps1"] = "5",
        ["big.ps1"] = "'big'",
        ["small.ps1"] = "'small'"
    };

    public static List<DesignerStep> CheckThenBranch(string condition = "($PreviousActivity.Output | Select-Object -First 1) -gt $Workflow.Threshold") => new()
    {
        new DesignerStep { TypeName = "PSU.Script.check.ps1" },
        new DesignerStep
        {
            TypeName = WorkflowDesignerService.FlowDecisionTypeName,
            InputValues = { ["Condition"] = condition },
            InputModes = { ["Condition"] = "PowerShell" },
            Branches =
            {
                new DesignerBranch { Outcome = "True", Steps = { new DesignerStep { TypeName = "PSU.Script.big.ps1" } } },
                new DesignerBranch { Outcome = "False", Steps = { new DesignerStep { TypeName = "PSU.Script.small.ps1" } } }
            }
        }
    };

    /// <summary>
    /// Saves the workflow "Nightly" of <see cref="CheckThenBranch"/>, runs it as a job and waits for the job's end.
    /// </summary>
    public static async Task<Job> RunAsync(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        var definition = scope.ServiceProvider.GetRequiredService<WorkflowDesignerService>().BuildDefinitionJson("Nightly", CheckThenBranch());
        await scope.ServiceProvider.GetRequiredService<IModelService<Workflow>>().CreateAsync(new Workflow { Name = "Nightly", Definition = definition, WorkflowParameters = { new WorkflowParameter { Name = "Threshold", DefaultValue = "3" } } });

        var response = await scope.ServiceProvider.GetRequiredService<IJobInvokerService>().InvokeWorkflow(new JobContext { ScriptFullPath = "Nightly" });
        var job = scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<Job>().Get(response.JobId);
        return await scope.ServiceProvider.GetRequiredService<IJobService>().WaitJobAsync(job, 30);
    }
}
