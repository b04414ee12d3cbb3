/*
 * Exposes system event definitions as a writable script resource in the desktop category, with
 * seven SystemEvent members shown as fields. GetScript builds a SystemEventConfigurationScript
 * from the container's services, including the ISystemEventService singleton.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Extensibility;
using UniversalAutomation;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Desktop.Server
{
    public class SystemEventResource : ResourceFeature<SystemEvent>
    {
        public override ResourceType Type => ResourceType.Script;

        public SystemEventResource()
        {
            this.Properties.ReadOnly = false;
            this.Properties.Category = "desktop";
            this.AddField(m => m.Script, new ResourceField());
            this.AddField(m => m.Credential, new ResourceField());
            this.AddField(m => m.Environment, new ResourceField());
            this.AddField(m => m.Parameters, new ResourceField());
            // Besides the script and run settings shared with the other desktop resources,
            // Condition, Name and Namespace are also exposed.
            this.AddField(m => m.Condition, new ResourceField());
            this.AddField(m => m.Name, new ResourceField());
            this.AddField(m => m.Namespace, new ResourceField());
        }

        public override IConfigurationScript GetScript(IServiceProvider serviceProvider)
        {
            // Because the registration is a singleton, every configuration script built here works
            // with the same ISystemEventService instance. Resolution throws if no registration
            // exists, such as the one in ServiceConfigFeature.
            var systemEventService = serviceProvider.GetRequiredService<ISystemEventService>();
            var configurationService = serviceProvider.GetRequiredService<IConfigurationService>();
            var database = serviceProvider.GetRequiredService<IDatabase>();
            var logger = serviceProvider.GetRequiredService<ILogger<ConfigurationScript<SystemEvent>>>();

            return new SystemEventConfigurationScript(systemEventService, configurationService, database, logger, serviceProvider);
        }
    }
}
