using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal.SQL;

/// <summary>
/// The SQL Server database (DatabaseFeature.GetDatabase). Its tables work on the contexts of the
/// registered IEFContextFactory; its log target writes with the SQL Server sink (DatabaseLogging).
/// </summary>
public class Database : EFDatabase<PsuDbContext>
{
    public Database(IServiceProvider serviceProvider) : base(serviceProvider, false)
    {
        var connectionString = serviceProvider.GetRequiredService<IConfiguration>().GetSection("Data")["ConnectionString"];
        Logging = new DatabaseLogging(Environment.ExpandEnvironmentVariables(connectionString));
    }

    public override IDatabaseLogging Logging { get; }
}
