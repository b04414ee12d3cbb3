/*
 * Exposes protocol handler definitions as a writable script resource in the desktop category. It
 * shows five ProtocolHandler members as fields and builds a ProtocolHandlerConfigurationScript
 * from services resolved out of the container.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Extensibility;
using UniversalAutomation;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Desktop.Server
{
    public class ProtocolHandlerResource : ResourceFeature<ProtocolHandler>
    {
        public override ResourceType Type => ResourceType.Script;

        public ProtocolHandlerResource()
        {
            this.Properties.ReadOnly = false;
            this.Properties.Category = "desktop";
            // Each member expression picks one ProtocolHandler property, each with a default
            // ResourceField.
            this.AddField(m => m.Protocol, new ResourceField());
            this.AddField(m => m.Script, new ResourceField());
            this.AddField(m => m.Credential, new ResourceField());
            this.AddField(m => m.Environment, new ResourceField());
            this.AddField(m => m.Parameters, new ResourceField());
        }

        /// <summary>
        /// Unlike HotKeyResource, this resolves no SignalR hub context. The script receives only
        /// the configuration service, database, logger and the provider itself.
        /// </summary>
        public override IConfigurationScript GetScript(IServiceProvider serviceProvider)
        {
            var configurationService = serviceProvider.GetRequiredService<IConfigurationService>();
            var database = serviceProvider.GetRequiredService<IDatabase>();
            var logger = serviceProvider.GetRequiredService<ILogger<ConfigurationScript<ProtocolHandler>>>();

            return new ProtocolHandlerConfigurationScript(configurationService, database, logger, serviceProvider);
        }
    }
}
