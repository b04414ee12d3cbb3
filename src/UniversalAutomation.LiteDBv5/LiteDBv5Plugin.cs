/*
 * Registers a plugin whose single feature provides LiteDB-backed databases and switches Hangfire
 * to in-memory job storage. The host reads Features from Plugin, then asks DatabaseFeature to
 * configure Hangfire and to build one database for each connection string.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using LiteDB;
using Hangfire;
using Hangfire.MemoryStorage;

namespace UniversalAutomation.LiteDBv5;

public class Plugin : IPlugin
{
    public string Name => "LiteDB v5";

    public string Version => "1.0";

    public string Description => "LiteDB v5 support for PowerShell Universal";
    public IEnumerable<IFeature> Features => new DatabaseFeature[] { new DatabaseFeature() };
}

public class DatabaseFeature : IDatabaseFeature, IHangfireFeature
{
    public bool Singleton => true;

    public void InitializeDatabase(IConfiguration configuration)
    {
    }

    public void ConfigureHangfire(IServiceCollection serviceProvider, IConfiguration configuration)
    {
        // Hangfire job data is kept only in process memory here, not in LiteDB.
        GlobalConfiguration.Configuration.UseMemoryStorage(new MemoryStorageOptions
        {
            FetchNextJobTimeout = TimeSpan.FromDays(14)
        });
    }

    public IDatabase GetDatabase(IServiceProvider serviceProvider, string connectionString)
    {
        return new LiteDBv5Database(serviceProvider, connectionString);
    }
}
