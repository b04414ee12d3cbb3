using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Hangfire;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal.SQLite;

public class DatabaseFeature : IDatabaseFeature, IHangfireFeature
{
    public bool Singleton => false;

    public void InitializeDatabase(IConfiguration configuration, ILogger logger)
    {
        // Expands %VAR% style environment references in the configured string. A missing
        // "Data:ConnectionString" passes null on.
        var connectionString = System.Environment.ExpandEnvironmentVariables(configuration.GetSection("Data")["ConnectionString"]);

        // A separate builder is used so only the logged copy has its password masked, while the
        // real string is left unchanged.
        var loggedConnectionString = new SqliteConnectionStringBuilder(connectionString);
        if (!string.IsNullOrEmpty(loggedConnectionString.Password))
        {
            loggedConnectionString.Password = "*****";
        }

        logger.LogInformation($"Using database connection string: {loggedConnectionString}");

        // If the database doesn't exist when we create the context a database will be created. Detect if this is the case and if a source database was provided copy it to the new file.
        var copied = SeedDatabase.TryCopyIfMissing(connectionString, logger);

        using (var context = new PsuDbContext(connectionString, null))
        {
            // An absent or unparsable "Data:RunMigrations" value means migrations run.
            var runMigrations = true;

            if (!bool.TryParse(configuration.GetSection("Data")["RunMigrations"], out runMigrations))
            {
                runMigrations = true;
            }
                
            if (runMigrations)
            {
                // If we copied the database don't run migrations.
                if (!copied)
                {
                    // Clean up tables from previously removed features so we don't have to migrate them.
                    context.Database.ExecuteSql($"DROP TABLE IF EXISTS GitBundles");
                    // Migrate applies any pending migrations and creates the file if it is absent.
                    context.Database.Migrate();
                }
            }
            else
            {
                if (!copied)
                {
                    // When migrations are turned off, EnsureCreated builds the schema only for a
                    // brand-new database and does not upgrade an existing one.
                    context.Database.EnsureCreated();
                }
            }

            // WAL mode is a persistent setting of the file. A failure is only logged, so startup
            // goes on in the current journal mode.
            try
            {
                context.Database.ExecuteSql($"PRAGMA journal_mode=WAL;");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"An error occured enabling wal journal mode.");
            }
        }
    }

    public IDatabase GetDatabase(IServiceProvider serviceProvider)
    {
        return new Database(serviceProvider);
    }

    public void ConfigureHangfire(IServiceCollection serviceProvider, IConfiguration configuration)
    {
        // Hangfire jobs are kept only in process memory, so queued and scheduled jobs are lost
        // when the server restarts.
        GlobalConfiguration.Configuration.UseInMemoryStorage();
    }
}
