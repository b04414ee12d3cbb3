using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal.PostgreSQL;

public class SqlFeature : IWebServerFeature
{
    public void Configure(IApplicationBuilder app)
    {
    }

    /// <summary>
    /// The factory has no options action: the context reads Data:ConnectionString itself.
    /// </summary>
    public void ConfigureServices(IServiceCollection serviceCollection, IConfiguration configuration)
    {
        serviceCollection.AddDbContextFactory<PsuDbContext>((Action<DbContextOptionsBuilder>)null, ServiceLifetime.Singleton);
        serviceCollection.AddScoped<PsuDbContext>(sp => sp.GetRequiredService<IDbContextFactory<PsuDbContext>>().CreateDbContext());
        serviceCollection.AddDataProtection().SetApplicationName("PowerShellUniversal").PersistKeysToDbContext<PsuDbContext>();
    }
}
