using Microsoft.Extensions.Logging;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Api;

/// <summary>
/// eventHubs.ps1: one New-PSUEventHub call per hub, the file the event hub controller writes through.
/// </summary>
public class EventHubsConfigurationScript : ConfigurationScript<EventHub>
{
    public EventHubsConfigurationScript(IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<EventHub>> logger, IServiceProvider serviceProvider) : base(configurationService, database, logger, serviceProvider)
    {
    }

    public override string FileName => "eventHubs.ps1";

    public override IEnumerable<EventHub> GetExistingItems()
    {
        return Database.GetTable<EventHub>().ToArray();
    }
}
