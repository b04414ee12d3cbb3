using System.Runtime.Loader;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility;
using Xunit;

namespace Universal.Tests.Server;

public class PluginServiceTests
{
    private static PluginService Load(params string[] plugins)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(plugins.Select((name, index) => new KeyValuePair<string, string>($"Plugins:{index}", name)))
            .Build();
        var service = new PluginService(configuration, NullLogger.Instance);
        service.LoadPlugins();
        return service;
    }

    [Fact]
    public void TheDatabasePluginIsTheOneThePluginsSettingNames()
    {
        // A listed plugin that isn't installed is skipped; the listed SQLite plugin supplies the database.
        var service = Load("MariaDB", "SQLite");
        Assert.Equal("SQLite", Assert.Single(service.Plugins).Name);
        var feature = Assert.Single(service.GetFeatures<IDatabaseFeature>());

        // Loaded in its own context, sharing the host's contracts and EF Core (one copy of their types).
        var context = AssemblyLoadContext.GetLoadContext(feature.GetType().Assembly);
        Assert.IsType<PluginLoadContext>(context);
        var efCore = feature.GetType().Assembly.GetReferencedAssemblies().Single(m => m.Name == "Microsoft.EntityFrameworkCore");
        Assert.Same(AssemblyLoadContext.Default, AssemblyLoadContext.GetLoadContext(context.LoadFromAssemblyName(efCore)));

        // SQLite's feature is not a singleton: each resolution gets its own database object.
        var services = new ServiceCollection();
        service.AddDatabase(services);
        Assert.Equal(ServiceLifetime.Transient, services.Single(m => m.ServiceType == typeof(IDatabase)).Lifetime);

        Assert.Empty(Load().GetFeatures<IDatabaseFeature>());
    }

    [Fact]
    public void TheDatabaseComesFromTheFirstDatabasePluginListed()
    {
        static string Provider(params string[] plugins)
        {
            var services = new ServiceCollection();
            Load(plugins).AddDatabase(services);
            return services.Single(m => m.ServiceType == typeof(IDatabase)).ImplementationFactory.Target.GetType().FullName;
        }

        Assert.Equal("PowerShellUniversal.PostgreSQL.DatabaseFeature", Provider("PostgreSQL", "SQLite"));
        Assert.Equal("PowerShellUniversal.SQLite.DatabaseFeature", Provider("SQLite", "PostgreSQL"));
        Assert.Equal("PowerShellUniversal.SQL.DatabaseFeature", Provider("SQL"));
    }
}
