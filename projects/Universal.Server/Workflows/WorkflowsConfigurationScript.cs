using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Models.Workflows;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Workflows;

/// <summary>
/// Keeps the workflows in the workflows.ps1 configuration file. A workflow read from the file is
/// published to the engine as WorkflowModelService publishes a saved one, and one removed from the
/// file is removed from the engine.
/// </summary>
public class WorkflowsConfigurationScript : ConfigurationScript<Workflow>
{
    public WorkflowsConfigurationScript(IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<Workflow>> logger, IServiceProvider serviceProvider) : base(configurationService, database, logger, serviceProvider)
    {
    }

    public override string FileName => "workflows.ps1";

    public override IEnumerable<Workflow> GetExistingItems()
    {
        return Database.Workflows.ToArray();
    }

    protected override Task OnReadAfterAddAsync(Workflow item) => ModelService.UpsertAndPublishToElsaAsync(item);

    protected override Task OnReadAfterUpdateAsync(Workflow item) => ModelService.UpsertAndPublishToElsaAsync(item);

    protected override Task OnReadAfterDeleteAsync(Workflow item) => ModelService.DeleteFromElsaAsync(item);

    private WorkflowModelService ModelService => ActivatorUtilities.CreateInstance<WorkflowModelService>(ServiceProvider);
}
