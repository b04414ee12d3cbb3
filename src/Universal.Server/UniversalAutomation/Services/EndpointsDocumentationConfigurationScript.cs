/*
 * Feeds the stored endpoint documentation entries, which belong to the endpointDocumentation.ps1
 * configuration script, into the endpoint documentation service after all configuration has been
 * read. Each entry from the database is registered with a scoped doc service, and then the docs
 * are cached.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;

namespace UniversalAutomation.Services;

public class EndpointsDocumentationConfigurationScript : ConfigurationScript<EndpointDocumentation>
{
    public EndpointsDocumentationConfigurationScript(IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<EndpointDocumentation>> logger, IServiceProvider serviceProvider) : base(configurationService, database, logger, serviceProvider)
    {
    }

    protected override Features? Feature => Features.Api;
    
    protected override Task OnReadAfterAllAsync(SyncContext syncContext)
    {
        // The scope, and the doc service resolved from it, are disposed when the method returns.
        using var scope = ServiceProvider.CreateScope();
        var docService = scope.ServiceProvider.GetRequiredService<IEndpointDocService>();
        foreach (var document in GetExistingItems())
            docService.RegisterDocument(document);
        // Caching runs only after the loop, so the cache covers every registered document.
        docService.CacheDocs();
        return Task.CompletedTask;
    }

    public override string FileName => "endpointDocumentation.ps1";
    
    public override IEnumerable<EndpointDocumentation> GetExistingItems()
    {
        // ToArray loads the whole table into memory.
        return Database.GetTable<EndpointDocumentation>().ToArray();
    }
}
