/*
 * Syncs API endpoints between the endpoints.ps1 configuration script and the database by
 * overriding hooks of the ConfigurationScript base class. Items read from the script have their
 * documentation link resolved by name. Each added, updated or deleted endpoint is registered with
 * or removed from IApiService, and add failures are reported through the notification service
 * instead of being thrown. After a full read, each file-backed endpoint has its script loaded from
 * disk into its database row. ShouldRead widens the base check so that a change to any endpoint's
 * script file also counts as a reason to read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PowerShellUniversal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using System.Management.Automation.Runspaces;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;
using Endpoint = PowerShellUniversal.Endpoint;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using PowerShellUniversal.Platform;

namespace UniversalAutomation.Services
{
    public class EndpointsConfigurationScript : ConfigurationScript<Endpoint>
    {
        private readonly IApiService _apiService;
        private readonly IPathService _pathService;
        public EndpointsConfigurationScript(IApiService apiService, IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<Endpoint>> logger, IServiceProvider serviceProvider, IPathService pathService) : base(configurationService, database, logger, serviceProvider) 
        { 
            _apiService = apiService;
            _pathService = pathService;
        }

        /// <summary>
        /// Ties this script to the Api feature.
        /// </summary>
        protected override Features? Feature => Features.Api;

        /// <summary>
        /// endpoints.ps1 names an endpoint's documentation; it is linked to the stored
        /// documentation of that name, as EndpointService links it.
        /// </summary>
        protected override Task<IEnumerable<Endpoint>> OnReadItemsAsync(SyncContext syncContext, IEnumerable<Endpoint> items)
        {
            // The items are copied to a list, so the documentation links set below stay on the
            // same objects that are returned.
            var endpoints = items.ToList();
            foreach (var endpoint in endpoints.Where(m => m.Documentation != null))
                endpoint.Documentation = Database.GetTable<EndpointDocumentation>().FirstOrDefault(m => m.Name == endpoint.Documentation.Name);
            return Task.FromResult<IEnumerable<Endpoint>>(endpoints);
        }

        protected override async Task OnReadAfterDeleteAsync(Endpoint endpoint)
        {
            // A deleted endpoint is only unregistered from the API service here.
            await _apiService.RemoveEndpointAsync(endpoint);
        }

        protected override async Task OnReadAfterAddAsync(Endpoint endpoint)
        {
            try
            {
                // A registration failure does not stop the sync; it is reported as a configuration
                // error against endpoints.ps1 with its message and stack trace.
                await _apiService.AddEndpointAsync(endpoint);
            }
            catch (Exception ex)
            {
                // The notification service is resolved from a short-lived scope that is disposed
                // after the report.
                using var scope = ServiceProvider.CreateScope();
                var notifier = scope.ServiceProvider.GetRequiredService<INotificationService>();
                await notifier.ConfigurationError(FileName, ex.Message, ex.StackTrace);
            }
        }

        protected override async Task OnReadAfterUpdateAsync(Endpoint endpoint)
        {
            // Removal runs outside the try, so a failure there propagates; only the re-add is
            // caught and reported.
            await _apiService.RemoveEndpointAsync(endpoint);

            try
            {
                await _apiService.AddEndpointAsync(endpoint);
            }
            catch (Exception ex)
            {
                using var scope = ServiceProvider.CreateScope();
                var notifier = scope.ServiceProvider.GetRequiredService<INotificationService>();
                await notifier.ConfigurationError(FileName, ex.Message, ex.StackTrace);
            }
        }

        protected override async Task OnReadAfterAllAsync(SyncContext syncContext)
        {
            await Task.CompletedTask;
            // Every stored endpoint is checked, not only those in this read. If a Path's file is
            // missing, File.ReadAllTextAsync throws out of this hook.
            var endpoints = Database.Endpoints.Get();
            foreach(var endpoint in endpoints)
            {
                if (endpoint.Path.IsNotNullOrEmpty())
                {
                    var path = _pathService.GetEndpointPath(endpoint);

                    endpoint.ScriptBlock = await File.ReadAllTextAsync(path);
                    await Database.UpdateAsync(endpoint);
                }
            }
        }

        protected override Task OnRemoveAfterAsync(Endpoint item)
        {
            // Module-based or path-less endpoints have no script file, so nothing is deleted.
            if (item.Module != null || item.Path == null)
                return Task.CompletedTask;

            var fullPath = _pathService.GetEndpointPath(item);
            File.Delete(fullPath);
            return Task.CompletedTask;
        }

        public override bool ShouldRead(string fileName)
        {
            // Example: editing a script file that some endpoint's Path points to returns true even
            // if the base check does not match it.
            return base.ShouldRead(fileName) || Database.Endpoints.ToArray().Any(m => m.Path.IsNotNullOrEmpty() && MatchesPath(fileName, m.Path));
        }

        private bool MatchesPath(string fileName, string path)
        {
            path = path.Replace('/', Path.DirectorySeparatorChar);

            using var scope = ServiceProvider.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            // Settings are read through a new scope on every call, and First throws if the table
            // has no row.
            var settings = database.GetTable<Settings>().First();

            if (settings.ApiBaseFolder.IsNotNullOrEmpty())
            {
                path = Path.Combine(settings.ApiBaseFolder, path);
            }

            // Case is ignored only on Windows; elsewhere the comparison is exact.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return path.EqualsIgnoreCase(fileName);
            else
                return path == fileName;
        }

        public override string FileName => "endpoints.ps1";

        public override IEnumerable<Endpoint> GetExistingItems()
        {
            return Database.Endpoints.ToArray();
        }
    }
}
