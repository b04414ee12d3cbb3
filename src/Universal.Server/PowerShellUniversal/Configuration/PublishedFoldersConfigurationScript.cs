/*
 * Keeps published-folder configuration in step with publishedFolders.ps1 by supplying current
 * folders from the database, then signalling the endpoint data source once reading finishes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Configuration;

public class PublishedFoldersConfigurationScript(
    IConfigurationService configurationService,
    IDatabase database,
    ILogger<ConfigurationScript<PublishedFolder>> logger,
    IServiceProvider serviceProvider)
    : ConfigurationScript<PublishedFolder>(configurationService, database, logger, serviceProvider)
{
    protected override Features? Feature => Features.PublishedFolders;

    public override string FileName => "publishedFolders.ps1";

    public override IEnumerable<PublishedFolder> GetExistingItems()
    {
        // ToArray runs the query immediately, so callers get a fixed snapshot rather than a
        // deferred database query.
        return Database.PublishedFolders.ToArray();
    }

    protected override Task OnReadAfterAllAsync(SyncContext syncContext)
    {
        // Runs after every item is read, so the endpoint data source gets one change notice per
        // sync rather than one per folder.
        ServiceProvider.GetRequiredService<PowerShellUniversal.Interfaces.IUniversalEndpointDataSource>()
            .NotifyChange();
        
        return Task.CompletedTask;
    }
}
