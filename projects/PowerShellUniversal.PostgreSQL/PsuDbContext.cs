using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Extensibility.Persistence;

namespace PowerShellUniversal.PostgreSQL;

/// <summary>
/// The PostgreSQL context. Built with a connection string it configures itself; built by the
/// registered context factory without a provider (SqlFeature), it reads Data:ConnectionString
/// from the application's configuration, as DatabaseFeature does.
/// </summary>
public class PsuDbContext : PSUDataContext
{
    private readonly string _connectionString;
    private readonly ILogger _logger;

    public PsuDbContext(string connectionString) : this(connectionString, null)
    {
    }

    /// <summary>
    /// A logger turns on the slow query log.
    /// </summary>
    public PsuDbContext(string connectionString, ILogger logger)
    {
        _connectionString = connectionString;
        _logger = logger;
    }

    [ActivatorUtilitiesConstructor]
    public PsuDbContext(DbContextOptions<PsuDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// A context on the given connection string, with %VAR% references expanded.
    /// </summary>
    public static PsuDbContext Create(string connectionString, ILogger logger = null)
    {
        return new PsuDbContext(Environment.ExpandEnvironmentVariables(connectionString), logger);
    }

    /// <summary>
    /// Npgsql writes DateTime to "timestamp with time zone" only with Kind=Utc. The server keeps
    /// its times in UTC, but values read from another database (SQLite returns Kind=Unspecified,
    /// e.g. in psu db migrate) or built without a kind are sent as UTC; local times are converted.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        base.ConfigureConventions(configurationBuilder);
        configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
        configurationBuilder.Properties<DateTime?>().HaveConversion<UtcDateTimeConverter>();
    }

    private sealed class UtcDateTimeConverter() : Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTime, DateTime>(
        v => v.Kind == DateTimeKind.Local ? v.ToUniversalTime() : DateTime.SpecifyKind(v, DateTimeKind.Utc),
        v => DateTime.SpecifyKind(v, DateTimeKind.Utc));

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        if (optionsBuilder.IsConfigured)
        {
            return;
        }

        var connectionString = _connectionString;
        if (connectionString == null)
        {
            var configuration = optionsBuilder.Options.FindExtension<CoreOptionsExtension>()?.ApplicationServiceProvider?.GetService<IConfiguration>();
            connectionString = Environment.ExpandEnvironmentVariables(configuration?.GetSection("Data")["ConnectionString"] ?? string.Empty);
        }

        optionsBuilder.UseNpgsql(connectionString);

        if (_logger is not null)
        {
            optionsBuilder.AddInterceptors(new SlowQueryInterceptor(_logger));
        }
    }
}
