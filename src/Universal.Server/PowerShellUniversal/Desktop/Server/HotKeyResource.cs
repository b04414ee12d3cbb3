/*
 * Exposes hot key definitions as a writable script resource in the desktop category. The
 * constructor declares which HotKey members appear as fields, and GetScript pulls services from
 * the container to build the HotKeyConfigurationScript that handles these definitions.
 */
using System;
using System.Linq.Expressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Extensibility;
using UniversalAutomation;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Desktop.Server
{
    public class HotKeyResource : ResourceFeature<HotKey>
    {
        public override ResourceType Type => ResourceType.Script;

        public HotKeyResource()
        {
            this.Properties.ReadOnly = false;
            this.Properties.Category = "desktop";
            // Each AddField call takes a member expression that selects one HotKey property, with
            // a default ResourceField. Seven properties are registered here.
            this.AddField(m => m.Script, new ResourceField());
            this.AddField(m => m.ModifierKeys, new ResourceField());
            this.AddField(m => m.Keys, new ResourceField());
            this.AddField(m => m.HookId, new ResourceField());
            this.AddField(m => m.Credential, new ResourceField());
            this.AddField(m => m.Environment, new ResourceField());
            this.AddField(m => m.Parameters, new ResourceField());
        }

        public override IConfigurationScript GetScript(IServiceProvider serviceProvider)
        {
            // GetRequiredService throws when a service has no registration, so the DesktopHub
            // SignalR hub context, configuration service, database and logger must all be
            // registered before this runs.
            var hubContext = serviceProvider.GetRequiredService<Microsoft.AspNetCore.SignalR.IHubContext<DesktopHub>>();
            var configurationService = serviceProvider.GetRequiredService<IConfigurationService>();
            var database = serviceProvider.GetRequiredService<IDatabase>();
            var logger = serviceProvider.GetRequiredService<ILogger<ConfigurationScript<HotKey>>>();

            return new HotKeyConfigurationScript(hubContext, configurationService, database, logger, serviceProvider);
        }

    }
}
