using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UniversalAutomation.Common;

namespace PowerShellUniversal.Extensibility;

/// <summary>
/// Loads the plugins named in the "Plugins" setting from Plugins/&lt;Name&gt;/ beside the server's
/// binaries, each in its own <see cref="PluginLoadContext"/>, and drives their features' hooks.
/// </summary>
public class PluginService : IPluginService, ISystemPluginService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger _logger;
    private readonly string _pluginFolder;
    private readonly List<IPlugin> _plugins = new();
    // Features are read once per plugin, so every hook sees the same feature instances.
    private readonly List<IFeature> _features = new();

    public PluginService(IConfiguration configuration, ILogger logger)
    {
        _configuration = configuration;
        _logger = logger;
        _pluginFolder = Path.Combine(AppContext.BaseDirectory, "Plugins");
    }

    public IEnumerable<IPlugin> Plugins => _plugins;

    public void LoadPlugins()
    {
        foreach (var name in _configuration.GetSection("Plugins").GetChildren().Select(m => m.Value).Where(m => !string.IsNullOrWhiteSpace(m)))
        {
            var folder = Path.Combine(_pluginFolder, name);
            // The plugin's main assembly is the one its build describes in a .deps.json file.
            var depsFile = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.deps.json").FirstOrDefault() : null;
            if (depsFile == null)
            {
                _logger.LogError("Plugin {Name} was not found in {Folder}.", name, folder);
                continue;
            }

            var assemblyPath = depsFile.Substring(0, depsFile.Length - ".deps.json".Length) + ".dll";
            var assembly = new PluginLoadContext(assemblyPath).LoadFromAssemblyPath(assemblyPath);

            foreach (var type in assembly.GetTypes().Where(m => typeof(IPlugin).IsAssignableFrom(m) && m.IsClass && !m.IsAbstract))
            {
                RegisterPlugin((IPlugin)Activator.CreateInstance(type));
            }
        }
    }

    public void RegisterPlugin(IPlugin plugin)
    {
        var features = plugin.Features?.ToList() ?? new List<IFeature>();
        _plugins.Add(plugin);
        _features.AddRange(features);

        foreach (var earlyInit in features.Cast<object>().Prepend(plugin).OfType<IPluginEarlyInit>())
        {
            earlyInit.EarlyInit(_configuration);
        }

        _logger.LogInformation("Loaded plugin {Name} {Version}", plugin.Name, plugin.Version);
    }

    public void InitializePlugins(IServiceProvider serviceProvider)
    {
        ExecutionClass.ServiceProvider = serviceProvider;

        var tableService = serviceProvider.GetService<IPluginTableService>();
        if (tableService != null)
        {
            foreach (var extension in GetFeatures<IPersistenceExtension>())
            {
                extension.AddTables(tableService, serviceProvider);
            }
        }
    }

    public IEnumerable<T> GetFeatures<T>() where T : IFeature => _features.OfType<T>();

    /// <summary>
    /// The database comes from the first database feature, in the order of the "Plugins" setting.
    /// </summary>
    private IDatabaseFeature DatabaseFeature => GetFeatures<IDatabaseFeature>().FirstOrDefault()
        ?? throw new InvalidOperationException("No database plugin is loaded. List one (e.g. \"SQLite\") in the Plugins setting.");

    public void ConfigureHangfire(IServiceCollection serviceCollection, IConfiguration configuration)
    {
        foreach (var feature in GetFeatures<IHangfireFeature>())
        {
            feature.ConfigureHangfire(serviceCollection, configuration);
        }
    }

    public void InitializeDatabase(IConfiguration configuration)
    {
        DatabaseFeature.InitializeDatabase(configuration, _logger);
    }

    public void AddDatabase(IServiceCollection serviceCollection)
    {
        var feature = DatabaseFeature;
        if (feature.Singleton)
        {
            serviceCollection.AddSingleton<IDatabase>(feature.GetDatabase);
        }
        else
        {
            serviceCollection.AddTransient<IDatabase>(feature.GetDatabase);
        }
    }

    public void Configure(IApplicationBuilder app)
    {
        foreach (var feature in GetFeatures<IWebServerFeature>())
        {
            feature.Configure(app);
        }
    }

    public AuthenticationStatus GetAuthenticationStatus(IConfiguration configuration)
    {
        return GetFeatures<IAuthenticationFeature>().Select(m => m.GetStatus(configuration)).FirstOrDefault(m => m?.Enabled == true)
            ?? new AuthenticationStatus();
    }

    public void AddAuthentication(AuthenticationBuilder builder, IConfiguration configuration, IServiceCollection services)
    {
        foreach (var feature in GetFeatures<IAuthenticationFeature>())
        {
            feature.AddAuthentication(builder, configuration, services);
        }
    }
}
