/*
 * Applies the pending Entity Framework Core migrations for Elsa's workflow management and workflow
 * runtime stores on a SQL Server, PostgreSQL or SQLite database. Migrate registers Elsa in a
 * private service collection and picks the provider from databaseType. It then builds the provider
 * and migrates the management context before the runtime context through MigrateDbContextAsync.
 * Both contexts share one connection string and one of the two static option sets, which fix the
 * schema and the history table name.
 */
using Elsa.Extensions;
using Elsa.Persistence.EFCore;
using Elsa.Persistence.EFCore.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Elsa.Workflows.Management.Features;
using Elsa.Workflows.Runtime.Features;
using Elsa.Persistence.EFCore.Modules.Management;
using Elsa.Persistence.EFCore.Modules.Runtime;

namespace PSUCLI.Migrators;

public static class ElsaMigrator
{
    /// <summary>
    /// databaseType is compared case-sensitively, so any value other than exactly "SQLServer" or
    /// "PostgreSQL", including null or "sqlserver", selects SQLite, and connectionString must then
    /// suit SQLite.
    /// </summary>
    public static async Task Migrate(string databaseType, string connectionString, CancellationToken cancellationToken = default)
    {
        var serviceCollection = new ServiceCollection();
        serviceCollection.AddElsa(elsa =>
        {
            if (databaseType == "SQLServer")
            {
                elsa.WorkflowManagement(management =>
                    management.UseEntityFrameworkCore(options =>
                    {
                        options.UseSqlServer(connectionString, SqlDbContextOptions);
                        // RunMigrations is off in every branch, so the schema changes come only
                        // from the explicit MigrateDbContextAsync calls at the end of Migrate.
                        options.RunMigrations = false;
                    }));

                elsa.WorkflowRuntime(runtime =>
                    runtime.UseEntityFrameworkCore(options =>
                    {
                        options.UseSqlServer(connectionString, SqlDbContextOptions);
                        options.RunMigrations = false;
                    }));
            }
            else if (databaseType == "PostgreSQL")
            {
                elsa.WorkflowManagement(management =>
                    management.UseEntityFrameworkCore(options =>
                    {
                        options.UsePostgreSql(connectionString, SqlDbContextOptions);
                        options.RunMigrations = false;
                    }));

                elsa.WorkflowRuntime(runtime =>
                    runtime.UseEntityFrameworkCore(options =>
                    {
                        options.UsePostgreSql(connectionString, SqlDbContextOptions);
                        options.RunMigrations = false;
                    }));
            }
            else
            {
                var workflowsConnectionString = connectionString;

                elsa.WorkflowManagement(management =>
                    management.UseEntityFrameworkCore(options =>
                    {
                        options.RunMigrations = false;
                        options.UseSqlite(workflowsConnectionString, SqliteDbContextOptions);
                    })
                );

                elsa.WorkflowRuntime(runtime =>
                    runtime.UseEntityFrameworkCore(options =>
                    {
                        options.RunMigrations = false;
                        options.UseSqlite(workflowsConnectionString, SqliteDbContextOptions);
                    })
                );
            }
        });

        // The provider is disposed asynchronously when Migrate returns; the contexts migrate in
        // sequence, so if the management migration throws, the runtime one is never attempted.
        await using var serviceProvider = serviceCollection.BuildServiceProvider();
        await MigrateDbContextAsync<ManagementElsaDbContext>(serviceProvider, cancellationToken);
        await MigrateDbContextAsync<RuntimeElsaDbContext>(serviceProvider, cancellationToken);
    }

    private static async Task MigrateDbContextAsync<TContext>(IServiceProvider serviceProvider, CancellationToken cancellationToken) where TContext: DbContext
    {
        // Resolves the context factory registered for TContext and creates a context, which is
        // disposed after MigrateAsync applies every migration not yet recorded in the history
        // table.
        var dbContext = await serviceProvider.GetRequiredService<IDbContextFactory<TContext>>().CreateDbContextAsync(cancellationToken);
        await using var _ = dbContext;
        await dbContext.Database.MigrateAsync(cancellationToken);
    }

    /// <summary>
    /// Server databases put these tables in the workflows schema with their own history table, so
    /// these migrations are tracked apart from a context using EF Core's default
    /// __EFMigrationsHistory table.
    /// </summary>
    private static readonly ElsaDbContextOptions SqlDbContextOptions = new()
    {
        MigrationsHistoryTableName = "__EFMigrationsHistory_Workflows",
        SchemaName = "workflows"
    };

    /// <summary>
    /// SQLite has no schemas, so SchemaName is null while the history table name stays the same as
    /// for the server databases.
    /// </summary>
    private static readonly ElsaDbContextOptions SqliteDbContextOptions = new()
    {
        MigrationsHistoryTableName = "__EFMigrationsHistory_Workflows",
        SchemaName = null
    };
}
