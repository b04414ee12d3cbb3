using Elsa.Workflows;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Workflows;
using Universal.Tests.Configuration;
using Xunit;

namespace Universal.Tests.Workflows;

public class WorkflowVisualizationTests
{
    [Fact]
    public async Task RunIsShownWithEachStepsStatusAndChildJob()
    {
        await using var server = await ConfigurationServer.StartAsync(WorkflowRepository.Files);
        var job = await WorkflowRepository.RunAsync(server.App.Services);
        var children = server.App.Services.GetRequiredService<IDatabase>().GetTable<Job>().Get().Where(m => m.ParentJobId == job.Id).ToList();

        using var scope = server.App.Services.CreateScope();
        var model = await scope.ServiceProvider.GetRequiredService<IWorkflowVisualizerService>().GetVisualizationAsync("Nightly", job.Id);

        Assert.Null(model.ErrorMessage);
        Assert.Equal(WorkflowStatus.Finished, model.Status);
        var scripts = model.Nodes.Where(m => m.ScriptPath != null).ToDictionary(m => m.ScriptPath!);
        Assert.Equal(ActivityStatus.Completed, scripts["check.ps1"].Status);
        Assert.Equal(children.Single(m => m.ScriptFullPath == "check.ps1").Id, scripts["check.ps1"].ChildJobId);
        Assert.Equal(children.Single(m => m.ScriptFullPath == "big.ps1").Id, scripts["big.ps1"].ChildJobId);
        Assert.NotEqual(ActivityStatus.Completed, scripts["small.ps1"].Status);
        Assert.NotEmpty(model.Edges);
    }
}
