using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Extensibility.Persistence;

namespace PowerShellUniversal.SQLite;

/// <summary>
/// The SQLite context. Built with a connection string it configures itself; built by the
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

        optionsBuilder.UseSqlite(connectionString);
        // Each server in the process (the tests start many) has its own EF service provider.
        optionsBuilder.ConfigureWarnings(warnings => warnings.Ignore(CoreEventId.ManyServiceProvidersCreatedWarning));

        if (_logger is not null)
        {
            optionsBuilder.AddInterceptors(new SlowQueryInterceptor(_logger));
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Text compares without regard to case, as in the SQLite model of the migrations, where
        // every text column carries the NOCASE collation.
        modelBuilder.UseCollation("NOCASE");

        base.OnModelCreating(modelBuilder);

        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var property in entityType.GetProperties())
            {
                if (property.ClrType == typeof(string))
                {
                    property.SetCollation("NOCASE");
                }
            }
        }
    }
}
