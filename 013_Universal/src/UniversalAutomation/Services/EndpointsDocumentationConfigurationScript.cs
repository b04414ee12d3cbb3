using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;

namespace UniversalAutomation.Services;

public class EndpointsDocumentationConfigurationScript : ConfigurationScript<EndpointDocumentation>
{
    public EndpointsDocumentationConfigurationScript(IConfigurationService configurationService, IDatabase database, IGitService gitService, ILogger<ConfigurationScript<EndpointDocumentation>> logger, IServiceProvider serviceProvider) : base(configurationService, database, gitService, logger, serviceProvider)
    {
    }

    protected override Features? Feature => Features.Endpoints;
    
    protected override Task OnReadAfterAllAsync(bool initialSync)
    {
        using var scope = ServiceProvider.CreateScope();
        var docService = scope.ServiceProvider.GetRequiredService<IEndpointDocService>();
        docService.CacheDocs();
        return Task.CompletedTask;
    }

    public override string FileName => "endpointDocumentation.ps1";
    
    protected override IEnumerable<EndpointDocumentation> GetExistingItems()
    {
        return Database.EndpointDocumentation.ToArray();
    }
}
