/*
 * Seeds the model services from the static "Resources" configuration section. ConfigureAsync binds
 * the section and does several things: it creates roles, tags, variables and execution
 * environments as read-only records, overwrites the existing settings record, and creates or
 * updates the single branding record. PostConfigureAsync rebinds the section and creates schedules
 * and triggers in the same way. A resource type is skipped, with a logged warning, when the
 * persistence policy marks it database-authoritative.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Configuration
{
    /// <summary>
    /// Registered as transient, so each resolution gets a new instance that keeps only the injected
    /// configuration and service provider.
    /// </summary>
    [Service(typeof(IResourceConfigurationProvider), ServiceLifetime.Transient, false)]
    public class ResourceConfigurationProvider : IResourceConfigurationProvider
    {
        private readonly IConfiguration _configuration;
        private readonly IServiceProvider _serviceProvider;

        public ResourceConfigurationProvider(IConfiguration config, IServiceProvider serviceProvider)
        {
            _configuration = config;
            _serviceProvider = serviceProvider;
        }

        public async Task ConfigureAsync()
        {
            var resourceConfig = new ResourceConfiguration();
            // Bind fills only the properties whose keys are present, so unconfigured lists keep
            // their empty defaults.
            _configuration.Bind("Resources", resourceConfig);

            var roleService = _serviceProvider.GetRequiredService<IModelService<Role>>();
            // GetDefinitions yields nothing for an empty list or a database-authoritative type,
            // leaving the loop with no work.
            foreach (var role in GetDefinitions(resourceConfig.Roles))
            {
                // Every record created from configuration is flagged ReadOnly before CreateAsync
                // stores it.
                role.ReadOnly = true;
                await roleService.CreateAsync(role);
            }

            var tagService = _serviceProvider.GetRequiredService<IModelService<Tag>>();
            foreach (var tag in GetDefinitions(resourceConfig.Tags))
            {
                tag.ReadOnly = true;
                await tagService.CreateAsync(tag);
            }

            var variableService = _serviceProvider.GetRequiredService<IModelService<Variable>>();
            foreach (var variable in GetDefinitions(resourceConfig.Variables))
            {
                variable.ReadOnly = true;
                await variableService.CreateAsync(variable);
            }

            if (resourceConfig.Settings != null && ShouldLoad<Settings>())
            {
                var settingsService = _serviceProvider.GetRequiredService<IModelService<Settings>>();
                // First() throws InvalidOperationException if no settings record exists yet.
                var defaultSettings = (await settingsService.GetAll()).First();
                // Copying the stored record's Id makes UpdateAsync replace that record instead of
                // adding another.
                resourceConfig.Settings.Id = defaultSettings.Id;
                await settingsService.UpdateAsync(resourceConfig.Settings);
            }

            var brandingService = _serviceProvider.GetRequiredService<IModelService<Branding>>();
            if (resourceConfig.Branding != null && ShouldLoad<Branding>())
            {
                // Branding is a special case. We can only create _one_ Branding record since
                // it is provided to the client. We'll need to either create it or update it based on whether there is 
                // an existing record or not
                var existingBranding = (await brandingService.GetAll()).FirstOrDefault();
                // For example, if a branding record with Id 5 already exists, the configured
                // branding takes Id 5 and updates it; with none stored, it is created.
                if (existingBranding == null)
                {
                    await brandingService.CreateAsync(resourceConfig.Branding);
                }
                else
                {
                    resourceConfig.Branding.Id = existingBranding.Id;
                    await brandingService.UpdateAsync(resourceConfig.Branding);
                }
            }

            // Any() is checked first, so an empty list never reaches ShouldLoad and logs no
            // warning.
            if (resourceConfig.Environments.Any() && ShouldLoad<ExecutionEnvironment>())
            {
                var executionEnvironmentService = _serviceProvider.GetRequiredService<IModelService<ExecutionEnvironment>>();
                foreach (var environment in resourceConfig.Environments)
                {
                    environment.ReadOnly = true;
                    await executionEnvironmentService.CreateAsync(environment);
                }
            }
        }

        /// <summary>
        /// Returns true unless the policy reports T as database-authoritative. In that case it logs
        /// a warning naming the type and returns false. The policy and the logger are resolved anew
        /// on every call.
        /// </summary>
        private bool ShouldLoad<T>()
        {
            var persistencePolicy = _serviceProvider.GetRequiredService<IConfigurationPersistencePolicy>();
            if (!persistencePolicy.IsDatabase<T>())
            {
                return true;
            }

            _serviceProvider.GetRequiredService<ILogger<ResourceConfigurationProvider>>()
                .LogWarning("Ignoring static Resources configuration for {ResourceType} because it is database-authoritative.", typeof(T).Name);
            return false;
        }

        /// <summary>
        /// The &amp;&amp; short-circuits, so an empty list skips ShouldLoad and its warning. A
        /// non-loadable type gets an empty array, so callers can always iterate the result.
        /// </summary>
        private IEnumerable<T> GetDefinitions<T>(IEnumerable<T> definitions)
        {
            return definitions.Any() && ShouldLoad<T>() ? definitions : Array.Empty<T>();
        }

        /// <summary>
        /// Binds the section again rather than reusing ConfigureAsync's copy, so the two methods
        /// share no bound state.
        /// </summary>
        public async Task PostConfigureAsync()
        {
            var resourceConfig = new ResourceConfiguration();
            _configuration.Bind("Resources", resourceConfig);

            var scheduleService = _serviceProvider.GetRequiredService<IModelService<Schedule>>();
            foreach (var schedule in GetDefinitions(resourceConfig.Schedules))
            {
                schedule.ReadOnly = true;
                await scheduleService.CreateAsync(schedule);
            }

            var triggerService = _serviceProvider.GetRequiredService<IModelService<Trigger>>();
            foreach (var trigger in GetDefinitions(resourceConfig.Triggers))
            {
                // Like the other configured records, triggers are stored flagged ReadOnly.
                trigger.ReadOnly = true;
                await triggerService.CreateAsync(trigger);
            }
        }
    }
}
