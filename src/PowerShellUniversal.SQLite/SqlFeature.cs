/*
 * Wires PsuDbContext into dependency injection as a singleton factory, with scoped contexts drawn
 * from it. ASP.NET Core Data Protection keys are stored through the same context. Configure adds
 * no middleware.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal.SQLite;

public class SqlFeature : IWebServerFeature
{
    public void Configure(IApplicationBuilder app)
    {
    }

    public void ConfigureServices(IServiceCollection serviceCollection, IConfiguration configuration)
    {
        serviceCollection.AddDbContextFactory<PsuDbContext>((Action<DbContextOptionsBuilder>)null, ServiceLifetime.Singleton);
        // Each scope gets its own context from the singleton factory, and the scope disposes it
        // when the scope ends.
        serviceCollection.AddScoped<PsuDbContext>((sp) => sp.GetRequiredService<IDbContextFactory<PsuDbContext>>().CreateDbContext());
        // Data Protection isolates keys by application name. Fixing the name lets every instance
        // that shares this key store read the others' protected payloads.
        serviceCollection.AddDataProtection().SetApplicationName("PowerShellUniversal").PersistKeysToDbContext<PsuDbContext>();
    }
}
