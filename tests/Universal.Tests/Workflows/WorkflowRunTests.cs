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
}
