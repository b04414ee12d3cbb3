using Elsa.Common.Models;
using Elsa.Workflows.Management;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Models.Workflows;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Workflows;
using Universal.Tests.Configuration;
using Xunit;

namespace Universal.Tests.Workflows;

public class WorkflowDesignTests
{
    [Fact]
    public async Task DesignedWorkflowIsSavedPublishedAndKeptInTheRepository()
    {
        await using var server = await ConfigurationServer.StartAsync(WorkflowRepository.Files);
        using var scope = server.App.Services.CreateScope();
        var designer = scope.ServiceProvider.GetRequiredService<WorkflowDesignerService>();
        var workflows = scope.ServiceProvider.GetRequiredService<IModelService<Workflow>>();

        var palette = await designer.GetPaletteActivitiesAsync();
        Assert.Equal(new[] { "PSU.Script.big.ps1", "PSU.Script.check.ps1", "PSU.Script.small.ps1" }, palette["Scripts"].Select(m => m.TypeName).Order());
        Assert.Contains(palette.SelectMany(m => m), m => m.TypeName == WorkflowDesignerService.FlowDecisionTypeName);

        var definition = designer.BuildDefinitionJson("Nightly", WorkflowRepository.CheckThenBranch());
        await workflows.CreateAsync(new Workflow { Name = "Nightly", Definition = definition });

        // Published under the name's definition id; the designer loads the decision and its branches back.
        Assert.NotNull(await scope.ServiceProvider.GetRequiredService<IWorkflowDefinitionPublisher>().GetDraftAsync("psu-workflow-Nightly", VersionOptions.Published));
        var steps = designer.LoadDesignerSteps(definition);
        Assert.Equal(new[] { "PSU.Script.check.ps1", WorkflowDesignerService.FlowDecisionTypeName }, steps.Select(m => m.TypeName));
        Assert.Equal(new[] { "PSU.Script.big.ps1", "PSU.Script.small.ps1" }, steps[1].Branches.Select(m => m.Steps.Single().TypeName));

        // New, Set and Remove through the module's cmdlets as the repository file holds them.
        var file = Path.Combine(server.Repository, ".universal", "workflows.ps1");
        Assert.StartsWith("New-PSUWorkflow -Name 'Nightly' -Definition {'{", await File.ReadAllTextAsync(file));
        var stored = (await workflows.GetAll()).Single();
        stored.Description = "Every night";
        await workflows.UpdateAsync(stored);
        Assert.Contains("-Description 'Every night'", await File.ReadAllTextAsync(file));
        await workflows.DeleteAsync(stored);
        Assert.Equal(string.Empty, await File.ReadAllTextAsync(file));
        Assert.Null(await scope.ServiceProvider.GetRequiredService<IWorkflowDefinitionPublisher>().GetDraftAsync("psu-workflow-Nightly", VersionOptions.Latest));
    }

    [Fact]
    public async Task WorkflowInTheRepositoryIsReadAndPublishedAtStart()
    {
        var files = new Dictionary<string, string>(WorkflowRepository.Files);
        await using (var first = await ConfigurationServer.StartAsync(files))
        {
            using var scope = first.App.Services.CreateScope();
            var definition = scope.ServiceProvider.GetRequiredService<WorkflowDesignerService>().BuildDefinitionJson("Nightly", WorkflowRepository.CheckThenBranch());
            await scope.ServiceProvider.GetRequiredService<IModelService<Workflow>>().CreateAsync(new Workflow { Name = "Nightly", Definition = definition });
            files[".universal/workflows.ps1"] = await File.ReadAllTextAsync(Path.Combine(first.Repository, ".universal", "workflows.ps1"));
        }

        await using var server = await ConfigurationServer.StartAsync(files);
        var workflow = Assert.Single(server.App.Services.GetRequiredService<IDatabase>().Workflows.Get());
        Assert.Equal("Nightly", workflow.Name);
        Assert.NotNull(await server.App.Services.GetRequiredService<IWorkflowDefinitionPublisher>().GetDraftAsync("psu-workflow-Nightly", VersionOptions.Published));
    }
}
