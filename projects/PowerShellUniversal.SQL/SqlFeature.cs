using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal.SQL;

public class SqlFeature : IWebServerFeature
{
    public void Configure(IApplicationBuilder app)
    {
    }

    /// <summary>
    /// Every context comes from PsuDbContext.Create on Data:ConnectionString (the context's own
    /// parameterless fallback is LocalDB).
    /// </summary>
    public void ConfigureServices(IServiceCollection serviceCollection, IConfiguration configuration)
    {
        var connectionString = configuration.GetSection("Data")["ConnectionString"];
        serviceCollection.AddSingleton<IDbContextFactory<PsuDbContext>>(new ContextFactory(connectionString));
        serviceCollection.AddScoped<PsuDbContext>(sp => sp.GetRequiredService<IDbContextFactory<PsuDbContext>>().CreateDbContext());
        serviceCollection.AddDataProtection().SetApplicationName("PowerShellUniversal").PersistKeysToDbContext<PsuDbContext>();
    }

    private sealed class ContextFactory(string connectionString) : IDbContextFactory<PsuDbContext>
    {
        public PsuDbContext CreateDbContext() => PsuDbContext.Create(connectionString);
    }
}
