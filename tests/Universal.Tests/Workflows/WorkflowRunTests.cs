using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Models.Workflows;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using PowerShellUniversal.Workflows;
using Universal.Tests.Configuration;
using UniversalAutomation;
using Xunit;

namespace Universal.Tests.Workflows;

public class WorkflowRunTests
{
    [Fact]
    public async Task WorkflowJobRunsEachScriptAsAChildJobDownTheDecidedBranch()
    {
        await using var server = await ConfigurationServer.StartAsync(WorkflowRepository.Files);
        var job = await WorkflowRepository.RunAsync(server.App.Services);

        Assert.True(job.Status == JobStatus.Completed, $"{job.Status} {job.Output} {job.StatusDescription}");
        var children = server.App.Services.GetRequiredService<IDatabase>().GetTable<Job>().Get().Where(m => m.ParentJobId == job.Id).OrderBy(m => m.Id).ToList();
        Assert.Equal(new[] { "check.ps1", "big.ps1" }, children.Select(m => m.ScriptFullPath));
        Assert.All(children, child => Assert.Equal(JobStatus.Completed, child.Status));
    }

    [Fact]
    public async Task AnIntegerJobParameterReachesTheWorkflowAsANumber()
    {
        await using var server = await ConfigurationServer.StartAsync(WorkflowRepository.Files);
        using var scope = server.App.Services.CreateScope();
        var definition = scope.ServiceProvider.GetRequiredService<WorkflowDesignerService>().BuildDefinitionJson("Typed", WorkflowRepository.CheckThenBranch("$Workflow.Threshold -is [int]"));
        await scope.ServiceProvider.GetRequiredService<IModelService<Workflow>>().CreateAsync(new Workflow { Name = "Typed", Definition = definition, WorkflowParameters = { new WorkflowParameter { Name = "Threshold", DefaultValue = "3" } } });

        var response = await scope.ServiceProvider.GetRequiredService<IJobInvokerService>().InvokeWorkflow(new JobContext
        {
            ScriptFullPath = "Typed",
            JobParameters = { new JobParameter { Name = "Threshold", Type = "System.Int32", Value = "10" } }
        });
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        var job = await scope.ServiceProvider.GetRequiredService<IJobService>().WaitJobAsync(database.GetTable<Job>().Get(response.JobId), 30);

        Assert.True(job.Status == JobStatus.Completed, $"{job.Status} {job.Output} {job.StatusDescription}");
        var children = database.GetTable<Job>().Get().Where(m => m.ParentJobId == job.Id).OrderBy(m => m.Id).ToList();
        Assert.Equal(new[] { "check.ps1", "big.ps1" }, children.Select(m => m.ScriptFullPath));
    }

    [Fact]
    public async Task ParallelStepsRunTheirScriptsSideBySide()
    {
        var files = new Dictionary<string, string>
        {
            [".universal/scripts.ps1"] = "New-PSUScript -Name 'a.ps1' -ScriptBlock {Start-Sleep 4; 'a'}\nNew-PSUScript -Name 'b.ps1' -ScriptBlock {Start-Sleep 4; 'b'}\n",
            ["a.ps1"] = "Start-Sleep 4; 'a'",
            ["b.ps1"] = "Start-Sleep 4; 'b'"
        };
        await using var server = await ConfigurationServer.StartAsync(files);
        using var scope = server.App.Services.CreateScope();
        var definition = scope.ServiceProvider.GetRequiredService<WorkflowDesignerService>().BuildDefinitionJson("Both", new List<DesignerStep>
        {
            new() { TypeName = WorkflowDesignerService.ParallelTypeName, ChildSteps = { new DesignerStep { TypeName = "PSU.Script.a.ps1" }, new DesignerStep { TypeName = "PSU.Script.b.ps1" } } }
        });
        await scope.ServiceProvider.GetRequiredService<IModelService<Workflow>>().CreateAsync(new Workflow { Name = "Both", Definition = definition });

        var response = await scope.ServiceProvider.GetRequiredService<IJobInvokerService>().InvokeWorkflow(new JobContext { ScriptFullPath = "Both" });
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        var job = await scope.ServiceProvider.GetRequiredService<IJobService>().WaitJobAsync(database.GetTable<Job>().Get(response.JobId), 60);

        Assert.True(job.Status == JobStatus.Completed, $"{job.Status} {job.Output} {job.StatusDescription}");
        var children = database.GetTable<Job>().Get().Where(m => m.ParentJobId == job.Id).OrderBy(m => m.StartTime).ToList();
        Assert.Equal(new[] { "a.ps1", "b.ps1" }, children.Select(m => m.ScriptFullPath).Order());
        Assert.All(children, child => Assert.Equal(JobStatus.Completed, child.Status));
        Assert.True(children[1].StartTime < children[0].EndTime, "the second step started after the first ended");

        // Get-PSUJob's page holds the workflow job and its children without linking them both ways.
        var page = await scope.ServiceProvider.GetRequiredService<IJobDataService>().GetJobs(new UniversalAutomation.ViewModels.JobPagedViewModel { Child = true });
        Assert.Equal(3, page.Page.Count());
        Assert.DoesNotContain(page.Page, m => m.ParentJob?.Children?.Contains(m) == true);
    }
}
