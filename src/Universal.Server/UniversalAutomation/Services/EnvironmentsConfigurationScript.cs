/*
 * Syncs execution environments between environments.ps1 and the database and applies the follow-up
 * work an environment change needs. After every read it seeds the default environments when the
 * table is empty. It also adds read-only environments supplied by plugin features that are not
 * already present by name. On reads other than the initial sync it also pushes every endpoint back
 * through the endpoint model service without serialization. It then restarts the security proxy,
 * refreshes started dashboards and refreshes environment information.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PowerShellUniversal;
using Microsoft.Extensions.Logging;
using UniversalDashboard.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using Universal.Server;
using Universal.Server.Services;
using PowerShellUniversal.Extensibility;
using UniversalAutomation;
using System.Management.Automation;
using System.Runtime.InteropServices;
using Universal;
using Endpoint = PowerShellUniversal.Endpoint;

namespace UniversalAutomation.Services
{
    public class EnvironmentsConfigurationScript : ConfigurationScript<ExecutionEnvironment>
    {
        /// <summary>
        /// Resolved with GetService, which yields null when no dashboard manager is registered; the
        /// null-conditional calls below handle that case.
        /// </summary>
        private IDashboardManager _dashboardManager;

        public EnvironmentsConfigurationScript(IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<ExecutionEnvironment>> logger, IServiceProvider serviceProvider) : base(configurationService, database, logger, serviceProvider) 
        { 
            _dashboardManager = serviceProvider.GetService<IDashboardManager>();
        }

        protected override async Task OnReadAfterAllAsync(SyncContext syncContext)
        {
            await Task.CompletedTask;
            // The scope lives until the method ends and supplies the environment and plugin
            // services.
            using var scope = ServiceProvider.CreateScope();

            // Defaults are seeded only into an empty table; if other environments remain, deleted
            // defaults are not restored.
            if (Database.ExecutionEnvironments.Count() == 0)
            {
                // ToArray runs the lazy GetDefaultItems iterator once, before any insert.
                var items = GetDefaultItems().ToArray();
                foreach (var item in items)
                {
                    await Database.ExecutionEnvironments.InsertAsync(item);
                }
            }

            if (!syncContext.InitialSync)
            {
                // The endpoint service is resolved from the root provider, not the scope. Each
                // endpoint goes through its update path with Serialize false, which unregisters
                // and re-registers it without writing files.
                var apiService = ServiceProvider.GetRequiredService<IModelService<Endpoint>>();
                var endpoints = await Database.GetTable<Endpoint>().GetAsync();
                foreach (var endpoint in endpoints)
                {
                    await apiService.UpdateAsync(new ModelOperationContext<Endpoint>(endpoint) { Serialize = false });
                }

                ServiceProvider.GetRequiredService<ISecurityProxy>().RestartAsync();

                // Only running dashboards are refreshed (their status is the app manager's, not stored); the list is
                // copied first so refreshing does not change it while it is enumerated.
                foreach (var dashboard in (_dashboardManager?.GetRunningDashboards() ?? []).Where(m => m.Status == DashboardStatus.Started).ToArray())
                {
                    _dashboardManager?.Refresh(dashboard);
                }

                // Environment information is refreshed last, after the proxy restart is called and
                // the dashboards are refreshed.
                var environmentService = scope.ServiceProvider.GetRequiredService<Universal.Server.Services.IEnvironmentService>();
                await environmentService.RefreshEnvironmentInformation();
            }
            
            // Plugin environments are merged on every read, the initial sync included.
            var pluginService = scope.ServiceProvider.GetRequiredService<IPluginService>();
            var features = pluginService.GetFeatures<IEnvironmentProvider>();
            foreach(var feature in features)
            {
                foreach(var environment in feature.GetEnvironments())
                {
                    // ReadOnly is set on every supplied environment. Only one whose name is not
                    // already stored is inserted; an existing row with that name is left as it is.
                    environment.ReadOnly = true;

                    if (Database.Get<ExecutionEnvironment>().All(m => m.Name != environment.Name))
                    {
                        await Database.InsertAsync(environment);
                    }
                }
            }
        }

        /// <summary>
        /// Names the configuration script this class reads and writes.
        /// </summary>
        public override string FileName => "environments.ps1";

        /// <summary>
        /// Yields three environments on Windows, where Windows PowerShell comes first, and two
        /// elsewhere.
        /// </summary>
        protected override IEnumerable<ExecutionEnvironment> GetDefaultItems()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                yield return new ExecutionEnvironment 
                { 
                    Name = ExecutionEnvironment.WindowsPowerShell, 
                    Description = ExecutionEnvironment.WindowsPowerShell,
                    Variables = new List<string>
                    {
                        "*"
                    },
                    Path = ExecutionEnvironment.WindowsPowerShell 
                };

            }

            // The running PowerShell version is shared by the integrated and PowerShell entries;
            // the Windows PowerShell entry gets no Version.
            var psVersion = PSVersionInfo.PSVersion.ToString();

            // Variables of "*" is set on every default environment.
            yield return new ExecutionEnvironment(ExecutionEnvironment.Integrated) 
            { 
                Version = psVersion,
                Description = "An environment for running scripts directly in the PowerShell Universal server.",
                Variables = new List<string>
                {
                    "*"
                },
                Path = "Universal.Server"
            };

            yield return new ExecutionEnvironment(ExecutionEnvironment.PowerShell) 
            { 
                Description = "The PowerShell 7 version included with PowerShell Universal.",
                Version = psVersion,
                Variables = new List<string>
                {
                    "*"
                },
                Path = ExecutionEnvironment.PowerShell
            };
        }

        /// <summary>
        /// ToArray returns a snapshot, so later database changes do not alter the returned
        /// sequence.
        /// </summary>
        public override IEnumerable<ExecutionEnvironment> GetExistingItems()
        {
            return Database.ExecutionEnvironments.ToArray();
        }
    }
}
