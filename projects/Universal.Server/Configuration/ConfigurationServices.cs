using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using PowerShellUniversal;
using PowerShellUniversal.Configuration;
using UniversalAutomation;
using UniversalAutomation.Services;

namespace Universal.Server.Configuration;

/// <summary>
/// The configuration repository's services that no [Service] attribute registers: the serializer
/// for every model type, the configuration scripts and the watcher as a hosted service.
/// </summary>
public static class ConfigurationServices
{
    /// <summary>
    /// The fullest copy of each configuration script (the PowerShellUniversal.Configuration ones over those of UniversalAutomation.Services) without a
    /// [Service] attribute of its own.
    /// </summary>
    private static readonly Type[] Scripts =
    {
        typeof(SettingsConfigurationScript), typeof(TagsConfigurationScript), typeof(VariablesConfigurationScript),
        typeof(TerminalsConfigurationScript), typeof(PublishedFoldersConfigurationScript),
        typeof(NotebooksConfigurationScript), typeof(TranslationsScript),
        typeof(EnvironmentsConfigurationScript), typeof(ScriptsConfigurationScript), typeof(EndpointsDocumentationConfigurationScript),
        typeof(EndpointsConfigurationScript), typeof(SchedulesConfigurationScript), typeof(RateLimitsConfigurationScript),
        typeof(TriggersConfigurationScript), typeof(LoginPageConfigurationScript), typeof(PowerShellUniversal.Api.EventHubsConfigurationScript),
        // protocolHandlers.ps1 comes with the desktop plug-in's ProtocolHandlerResource.
        typeof(FileAssociationConfigurationScript), typeof(ComputerGroupConfigurationScript),
        // Sign-in and permissions: authentication.ps1, accessControls.ps1, roles.ps1.
        typeof(AuthenticationMethodsConfigurationScript), typeof(AccessControlConfigurationScript), typeof(PowerShellUniversal.Configuration.RolesConfigurationScript),
    };

    public static IServiceCollection AddConfigurationServices(this IServiceCollection services)
    {
        services.AddTransient(typeof(IPowerShellSerializer<>), typeof(PowerShellSerializer<>));
        // The configuration types (RepositoryModeSwitch removes their rows), unless a plugin keeps
        // them in a database of its own.
        services.TryAddSingleton<IConfigurationFileDatabase, ConfigurationFileDatabase>();
        foreach (var script in Scripts)
        {
            services.AddTransient(typeof(IConfigurationScript), script);
        }

        services.AddHostedService(provider => provider.GetRequiredService<IConfigurationSystemWatcher>());
        // Suspend-/Resume-PSUFileWatcher reach the watcher as a gRPC service mapped by its class.
        services.AddSingleton(provider => (ConfigurationSystemWatcher)provider.GetRequiredService<IConfigurationSystemWatcher>());
        // Database mode: projects the database into the repository and brings the running apps,
        // endpoints and modules in line with it.
        services.AddHostedService<ConfigurationFileSyncWorker>();
        return services;
    }

    /// <summary>
    /// The start arguments of "psu db switch-to-repository": the server moves the configuration
    /// from the database into the repository and ends, with 0 on success.
    /// </summary>
    public static bool IsRepositorySwitch(Microsoft.Extensions.Configuration.IConfiguration configuration)
        => Microsoft.Extensions.Configuration.ConfigurationBinder.GetValue<bool>(configuration, "switch-to-repository");

    public static int SwitchToRepository(IServiceProvider services, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        try
        {
            var backup = services.GetRequiredService<PowerShellUniversal.Interfaces.IRepositoryModeSwitch>()
                .SwitchToRepositoryAsync(configuration["switch-to-repository-backup-path"],
                    Microsoft.Extensions.Configuration.ConfigurationBinder.GetValue<bool>(configuration, "switch-to-repository-force"))
                .GetAwaiter().GetResult();
            Console.WriteLine($"The configuration is stored in the repository now. Files it replaced were backed up to {backup}.");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Leaves out the configuration scripts whose constructors take a service nothing registers,
    /// so that the others can be read. Call it after every registration.
    /// </summary>
    public static void RemoveUnsatisfiedConfigurationScripts(this IServiceCollection services, Action<Type, Type> removed)
    {
        bool IsRegistered(Type type) =>
            type == typeof(IServiceProvider) || type == typeof(IServiceScopeFactory) ||
            services.Any(m => m.ServiceType == type || (type.IsGenericType && m.ServiceType == type.GetGenericTypeDefinition())) ||
            (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IEnumerable<>));

        foreach (var descriptor in services.Where(m => m.ServiceType == typeof(IConfigurationScript) && m.ImplementationType != null).ToList())
        {
            var constructor = descriptor.ImplementationType.GetConstructors().OrderByDescending(m => m.GetParameters().Length).First();
            var missing = constructor.GetParameters().FirstOrDefault(m => !m.HasDefaultValue && !IsRegistered(m.ParameterType));
            if (missing != null)
            {
                services.Remove(descriptor);
                removed(descriptor.ImplementationType, missing.ParameterType);
            }
        }
    }
}
