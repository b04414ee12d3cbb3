using System;
using Hangfire;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal.SQL;

public class DatabaseFeature : IDatabaseFeature, IHangfireFeature
{
    public bool Singleton => false;

    /// <summary>
    /// Data:RunMigrations (default true) applies the migrations through the schema-aware migration
    /// context (tables in Data:Schema, else the account's default schema, else dbo); false creates
    /// the schema from the model when the database has no tables yet (EnsureCreated).
    /// </summary>
    public void InitializeDatabase(IConfiguration configuration, ILogger logger)
    {
        var connectionString = Environment.ExpandEnvironmentVariables(configuration.GetSection("Data")["ConnectionString"]);

        var loggedConnectionString = new SqlConnectionStringBuilder(connectionString);
        if (!string.IsNullOrEmpty(loggedConnectionString.Password))
        {
            loggedConnectionString.Password = "*****";
        }

        logger.LogInformation($"Using database connection string: {loggedConnectionString}");

        if (!bool.TryParse(configuration.GetSection("Data")["RunMigrations"], out var runMigrations))
        {
            runMigrations = true;
        }

        if (runMigrations)
        {
            using var context = PsuDbContext.CreateForMigration(connectionString, logger, configuredSchema: configuration.GetSection("Data")["Schema"]);
            context.Database.Migrate();
        }
        else
        {
            using var context = PsuDbContext.Create(connectionString, logger);
            context.Database.EnsureCreated();
        }
    }

    public IDatabase GetDatabase(IServiceProvider serviceProvider)
    {
        return new Database(serviceProvider);
    }

    /// <summary>
    /// Hangfire jobs are kept only in process memory, as on SQLite.
    /// </summary>
    public void ConfigureHangfire(IServiceCollection serviceProvider, IConfiguration configuration)
    {
        GlobalConfiguration.Configuration.UseInMemoryStorage();
    }
}
