/*
 * Applies Elsa's workflow database migrations for SQL Server, PostgreSQL or SQLite. Migrate builds
 * a short-lived service container with Elsa's workflow management and runtime modules, each backed
 * by Entity Framework Core for the chosen provider. It then migrates the management context and
 * then the runtime context, in that order. Both modules share the same per-provider context
 * options, so their migration history goes to one named table. Each module's RunMigrations setting
 * is turned off, so migrations run only through the explicit MigrateAsync calls.
 */
namespace PSUCLI.Migrators;

using System;
using System.Threading;
using System.Threading.Tasks;
using Elsa.Extensions;
using Elsa.Persistence.EFCore;
using Elsa.Persistence.EFCore.Extensions;
using Elsa.Persistence.EFCore.Modules.Management;
using Elsa.Persistence.EFCore.Modules.Runtime;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;

public static class ElsaMigrator
{
    /// <summary>
    /// SQL Server and PostgreSQL place the tables in the "workflows" schema and record applied
    /// migrations in a separate history table.
    /// </summary>
    private static readonly ElsaDbContextOptions SqlDbContextOptions = new ElsaDbContextOptions
    {
        MigrationsHistoryTableName = "__EFMigrationsHistory_Workflows",
        SchemaName = "workflows"
    };

    /// <summary>
    /// Uses the same history table name as the SQL options, but without a schema.
    /// </summary>
    private static readonly ElsaDbContextOptions SqliteDbContextOptions = new ElsaDbContextOptions
    {
        MigrationsHistoryTableName = "__EFMigrationsHistory_Workflows",
        SchemaName = null
    };

    public static async Task Migrate(
        string databaseType,
        string connectionString,
        CancellationToken cancellationToken = default)
    {
        // The caller passes the --database-type value (SQL, PostgreSQL, SQLite, any case).
        databaseType = databaseType.ToLowerInvariant() switch { "sql" => "SqlServer", "postgresql" => "PostgreSql", "sqlite" => "Sqlite", _ => databaseType };
        // The container exists only for this call; the provider built from it is disposed when
        // Migrate returns.
        var services = new Microsoft.Extensions.DependencyInjection.ServiceCollection();

        services.AddElsa(module =>
        {
            module.UseWorkflowManagement(management =>
            {
                // Matching is exact after the switch above normalizes the value, for example
                // "SQLite" becomes "sqlite" and then "Sqlite". An unrecognized value keeps its
                // original text and matches no branch, so no EF Core persistence is registered for
                // the module.
                if (databaseType == "Sqlite")
                {
                    management.UseEntityFrameworkCore(options =>
                    {
                        options.RunMigrations = false;

                        options.UseSqlite(
                            connectionString,
                            SqliteDbContextOptions);
                    });
                }
                else if (databaseType == "SqlServer")
                {
                    management.UseEntityFrameworkCore(options =>
                    {
                        options.UseSqlServer(
                            connectionString,
                            SqlDbContextOptions);

                        options.RunMigrations = false;
                    });
                }
                else if (databaseType == "PostgreSql")
                {
                    management.UseEntityFrameworkCore(options =>
                    {
                        options.UsePostgreSql(
                            connectionString,
                            SqlDbContextOptions);

                        options.RunMigrations = false;
                    });
                }
            });

            // The runtime module repeats the provider choice made for management, so both contexts
            // target the same database.
            module.UseWorkflowRuntime(runtime =>
            {
                if (databaseType == "Sqlite")
                {
                    runtime.UseEntityFrameworkCore(options =>
                    {
                        options.RunMigrations = false;

                        options.UseSqlite(
                            connectionString,
                            SqliteDbContextOptions);
                    });
                }
                else if (databaseType == "SqlServer")
                {
                    runtime.UseEntityFrameworkCore(options =>
                    {
                        options.UseSqlServer(
                            connectionString,
                            SqlDbContextOptions);

                        options.RunMigrations = false;
                    });
                }
                else if (databaseType == "PostgreSql")
                {
                    runtime.UseEntityFrameworkCore(options =>
                    {
                        options.UsePostgreSql(
                            connectionString,
                            SqlDbContextOptions);

                        options.RunMigrations = false;
                    });
                }
            });
        });

        await using var serviceProvider = services.BuildServiceProvider();

        // Management is migrated before runtime, and an exception from the first call stops the
        // second from running.
        await MigrateDbContextAsync<ManagementElsaDbContext>(serviceProvider, cancellationToken);
        await MigrateDbContextAsync<RuntimeElsaDbContext>(serviceProvider, cancellationToken);
    }

    /// <summary>
    /// Resolves the context factory from the container, creates a context, applies every pending
    /// migration and disposes the context.
    /// </summary>
    private static async Task MigrateDbContextAsync<TContext>(
        IServiceProvider serviceProvider,
        CancellationToken cancellationToken)
        where TContext : DbContext
    {
        await using var dbContext = await serviceProvider
            .GetRequiredService<IDbContextFactory<TContext>>()
            .CreateDbContextAsync(cancellationToken);

        await dbContext.Database.MigrateAsync(cancellationToken);
    }
}
