/*
 * Applies the "Resources" section of the application configuration through the model services.
 * ConfigureAsync binds the section into a ResourceConfiguration and creates roles, tags and
 * variables, updates Settings, then creates or updates Branding and creates environments.
 * PostConfigureAsync binds the section again and creates schedules and triggers. Created items are
 * flagged ReadOnly. Any resource kind that the persistence policy marks as database-held is
 * skipped, with a warning.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Configuration
{
    /// <summary>
    /// Transient, so each resolve gets a new instance; no state is kept beyond the injected
    /// services.
    /// </summary>
    [Service(typeof(Interfaces.IResourceConfigurationProvider), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Transient)]
    public class ResourceConfigurationProvider : Interfaces.IResourceConfigurationProvider
    {
        private readonly IConfiguration config;
        private readonly IServiceProvider serviceProvider;

        public ResourceConfigurationProvider(IConfiguration config, IServiceProvider serviceProvider)
        {
            this.config = config;
            this.serviceProvider = serviceProvider;
        }

        public async Task ConfigureAsync()
        {
            var resourceConfig = new ResourceConfiguration();
            // Collections missing from the section keep their empty-array defaults, while Settings
            // and Branding stay null.
            config.Bind("Resources", resourceConfig);

            var roleService = serviceProvider.GetRequiredService<IModelService<Role>>();
            foreach (var role in GetDefinitions(resourceConfig.Roles))
            {
                role.ReadOnly = true;
                await roleService.CreateAsync(role);
            }

            var tagService = serviceProvider.GetRequiredService<IModelService<Tag>>();
            foreach (var tag in GetDefinitions(resourceConfig.Tags))
            {
                tag.ReadOnly = true;
                await tagService.CreateAsync(tag);
            }

            var variableService = serviceProvider.GetRequiredService<IModelService<Variable>>();
            foreach (var variable in GetDefinitions(resourceConfig.Variables))
            {
                variable.ReadOnly = true;
                await variableService.CreateAsync(variable);
            }

            if (resourceConfig.Settings != null && ShouldLoad<Settings>())
            {
                var settingsService = serviceProvider.GetRequiredService<IModelService<Settings>>();
                // This assumes a settings row already exists, because First throws on an empty
                // result. Copying its Id makes the update replace that row with the configured
                // values.
                var dbSettings = (await settingsService.GetAll()).First();
                resourceConfig.Settings.Id = dbSettings.Id;
                await settingsService.UpdateAsync(resourceConfig.Settings);
            }

            var brandingService = serviceProvider.GetRequiredService<IModelService<Branding>>();

            if (resourceConfig.Branding != null && ShouldLoad<Branding>())
            {
                // Branding may not exist yet, so it is created when there is no row and updated in
                // place when there is one.
                var dbBranding = (await brandingService.GetAll()).FirstOrDefault();

                if (dbBranding == null)
                {
                    await brandingService.CreateAsync(resourceConfig.Branding);
                }
                else
                {
                    resourceConfig.Branding.Id = dbBranding.Id;
                    await brandingService.UpdateAsync(resourceConfig.Branding);
                }
            }

            // The same check as GetDefinitions is written inline, with Any first, so an empty list
            // logs no warning.
            if (resourceConfig.Environments.Any() && ShouldLoad<ExecutionEnvironment>())
            {
                var executionEnvironmentService = serviceProvider.GetRequiredService<IModelService<ExecutionEnvironment>>();
                foreach (var environment in resourceConfig.Environments)
                {
                    environment.ReadOnly = true;
                    await executionEnvironmentService.CreateAsync(environment);
                }
            }
        }

        /// <summary>
        /// Returns true when the policy does not mark T as database-held. Otherwise it logs a
        /// warning naming the type, for example "Role", and returns false.
        /// </summary>
        private bool ShouldLoad<T>()
        {
            if (!serviceProvider.GetRequiredService<Interfaces.IConfigurationPersistencePolicy>().IsDatabase<T>())
            {
                return true;
            }

            serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ResourceConfigurationProvider>>().LogWarning("Ignoring static Resources configuration for {ResourceType} because it is database-authoritative.", typeof(T).Name);
            return false;
        }

        private System.Collections.Generic.IEnumerable<T> GetDefinitions<T>(System.Collections.Generic.IEnumerable<T> definitions)
        {
            // Any runs first, so ShouldLoad and its warning run only when items are configured.
            // For example, an empty Tags list returns it as is without consulting the policy.
            return definitions.Any() && ShouldLoad<T>() ? definitions : Array.Empty<T>();
        }

        public async Task PostConfigureAsync()
        {
            // The section is bound fresh here, so objects from ConfigureAsync are not reused.
            var resourceConfig = new ResourceConfiguration();
            config.Bind("Resources", resourceConfig);

            var scheduleService = serviceProvider.GetRequiredService<IModelService<Schedule>>();
            foreach (var schedule in GetDefinitions(resourceConfig.Schedules))
            {
                schedule.ReadOnly = true;
                // Schedules go through a ModelOperationContext with ConfigurationReplay set,
                // whereas triggers below are passed directly.
                await scheduleService.CreateAsync(new ModelOperationContext<Schedule>(schedule) { ConfigurationReplay = true });
            }

            var triggerService = serviceProvider.GetRequiredService<IModelService<Trigger>>();
            foreach (var trigger in GetDefinitions(resourceConfig.Triggers))
            {
                trigger.ReadOnly = true;
                await triggerService.CreateAsync(trigger);
            }
        }
    }
}
