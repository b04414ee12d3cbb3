using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using UniversalDashboard.Interfaces;

namespace UniversalAutomation.Services;

/// <summary>
/// The apps are stored together in the single dashboards.ps1 file (New-PSUApp lines); each
/// app's script lies beside it under dashboards/&lt;name&gt;/. Reading and writing come from the
/// base class. A new app is started, a removed one stopped and a changed one that deploys
/// itself is run again.
/// </summary>
public class DashboardsConfigurationScript : ConfigurationScript<Dashboard>
{
    public DashboardsConfigurationScript(IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<Dashboard>> logger, IServiceProvider serviceProvider) : base(configurationService, database, logger, serviceProvider)
    {
    }

    public override string FileName => "dashboards.ps1";

    public override IEnumerable<Dashboard> GetExistingItems()
    {
        return Database.Dashboards.ToArray();
    }

    /// <summary>
    /// A new app starts (in the background) unless it is set not to.
    /// </summary>
    protected override Task OnReadAfterAddAsync(Dashboard item)
    {
        if (!item.DisableAutoStart)
            ServiceProvider.GetRequiredService<IJobService>().EnqueueLocal<IDashboardManager>(m => m.StartOnNode(item));
        return Task.CompletedTask;
    }

    /// <summary>
    /// A changed app that deploys itself is run again from its new definition.
    /// </summary>
    protected override Task OnReadAfterUpdateAsync(Dashboard item)
    {
        if (item.AutoDeploy)
            ServiceProvider.GetRequiredService<IJobService>().EnqueueLocal<IDashboardManager>(m => m.Refresh(item));
        return Task.CompletedTask;
    }

    protected override Task OnReadAfterDeleteAsync(Dashboard item)
    {
        return ServiceProvider.GetRequiredService<IDashboardManager>().StopOnNodeAsync(item);
    }
}
