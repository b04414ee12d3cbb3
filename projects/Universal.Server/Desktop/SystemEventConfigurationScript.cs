using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;

namespace UniversalAutomation.Services;

/// <summary>
/// systemEvents.ps1 (New-PSUSystemEvent): after each read the system event service gets the whole
/// set, so it watches exactly the events the file holds.
/// </summary>
public class SystemEventConfigurationScript : ConfigurationScript<SystemEvent>
{
    private readonly ISystemEventService _systemEventService;

    public SystemEventConfigurationScript(ISystemEventService systemEventService, IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<SystemEvent>> logger, IServiceProvider serviceProvider) : base(configurationService, database, logger, serviceProvider)
    {
        _systemEventService = systemEventService;
    }

    public override string FileName => "systemEvents.ps1";

    protected override Task OnReadAfterAllAsync(SyncContext syncContext)
    {
        _systemEventService.SetEvents(Database.SystemEvents.ToArray());
        return Task.CompletedTask;
    }

    public override IEnumerable<SystemEvent> GetExistingItems()
    {
        return Database.SystemEvents.ToArray();
    }
}
