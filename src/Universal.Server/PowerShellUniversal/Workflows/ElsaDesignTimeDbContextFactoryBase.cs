/*
 * Builds an Elsa workflow EF Core context outside the running app, for EF Core's design-time
 * tools. It registers Elsa's management and runtime persistence modules against SQL Server, using
 * one shared options object, and then asks the container for the context factory of the requested
 * type.
 */
using Elsa.Extensions;
using Elsa.Persistence.EFCore.Extensions;
using Elsa.Persistence.EFCore.Modules.Management;
using Elsa.Persistence.EFCore.Modules.Runtime;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal.Workflows;

internal abstract class ElsaDesignTimeDbContextFactoryBase<TContext> : IDesignTimeDbContextFactory<TContext>
    where TContext : DbContext
{
    /// <summary>
    /// The provider is configured with this fixed LocalDB string; creating the context does not
    /// open a connection to it.
    /// </summary>
    private const string DesignTimeConnectionString =
        "Server=(localdb)\\mssqllocaldb;Database=PowerShellUniversal.DesignTime;Trusted_Connection=True;TrustServerCertificate=True";

    public TContext CreateDbContext(string[] args)
    {
        var services = new ServiceCollection();
        // One instance is shared by both modules, so both contexts use the "workflows" schema and
        // the same migrations history table.
        var dbContextOptions = new Elsa.Persistence.EFCore.ElsaDbContextOptions
        {
            MigrationsHistoryTableName = "__EFMigrationsHistory_Workflows",
            SchemaName = "workflows"
        };

        services.AddElsa(elsa =>
        {
            elsa.UseWorkflowManagement(management => management.UseEntityFrameworkCore(options =>
            {
                options.UseSqlServer(DesignTimeConnectionString, dbContextOptions);
                // This turns off Elsa's own migration run for this module.
                options.RunMigrations = false;
            }));

            elsa.UseWorkflowRuntime(runtime => runtime.UseEntityFrameworkCore(options =>
            {
                options.UseSqlServer(DesignTimeConnectionString, dbContextOptions);
                // Same as the management module, so both contexts are built the same way.
                options.RunMigrations = false;
            }));
        });

        // The factory for TContext has to be registered by one of the two modules above, or this
        // call throws.
        return services
            .BuildServiceProvider()
            .GetRequiredService<IDbContextFactory<TContext>>()
            .CreateDbContext();
    }
}
