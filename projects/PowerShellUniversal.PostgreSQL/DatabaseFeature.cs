using System;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal.PostgreSQL;

public class DatabaseFeature : IDatabaseFeature, IHangfireFeature
{
    public bool Singleton => false;

    /// <summary>
    /// Data:RunMigrations (default true) applies the migrations; false creates the schema from the
    /// model when the database has no tables yet (EnsureCreated), and leaves an existing one as it is.
    /// </summary>
    public void InitializeDatabase(IConfiguration configuration, ILogger logger)
    {
        var connectionString = Environment.ExpandEnvironmentVariables(configuration.GetSection("Data")["ConnectionString"]);

        var loggedConnectionString = new NpgsqlConnectionStringBuilder(connectionString);
        if (!string.IsNullOrEmpty(loggedConnectionString.Password))
        {
            loggedConnectionString.Password = "*****";
        }

        logger.LogInformation($"Using database connection string: {loggedConnectionString}");

        if (!bool.TryParse(configuration.GetSection("Data")["RunMigrations"], out var runMigrations))
        {
            runMigrations = true;
        }

        using var context = new PsuDbContext(connectionString);
        if (runMigrations)
        {
            context.Database.Migrate();
        }
        else
        {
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
