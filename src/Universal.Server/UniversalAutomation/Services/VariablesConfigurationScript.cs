/*
 * Reads Variable records from "variables.ps1" through the ConfigurationScript base. Before each
 * item is added, a variable that comes from a module gets a module-qualified name. After all items
 * are read, values stored in the database are copied back onto matching variables and stray values
 * are deleted. On later syncs, a change to a global variable refreshes the API session state, the
 * security proxy and the running auto-deploy dashboards. A background task then marks vault-backed
 * variables as secret and flags the ones whose secret is missing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using UniversalAutomation;
using PowerShellUniversal;
using Microsoft.Extensions.DependencyInjection;
using UniversalDashboard.Interfaces;
using System.Collections.Generic;

namespace UniversalAutomation.Services
{
    public class VariablesConfigurationScript : ConfigurationScript<PowerShellUniversal.Variable>
    {
        private IApiService _apiService;
        private IDashboardManager _dashboardManager;
        private Universal.ISecurityProxy _securityProxy;

        public VariablesConfigurationScript(IApiService apiService, IDashboardManager dashboardManager, IConfigurationService configurationService, IDatabase database, IGitService gitService, Microsoft.Extensions.Logging.ILogger<ConfigurationScript<PowerShellUniversal.Variable>> logger, IServiceProvider serviceProvider, Universal.ISecurityProxy securityProxy) : base(configurationService, database, gitService, logger, serviceProvider)
        {
            _apiService = apiService;
            _dashboardManager = dashboardManager;
            _securityProxy = securityProxy;
        }

        protected override Task<bool> OnReadBeforeAddAsync(SyncContext context, Variable item)
        {
            // An item without a module is added unchanged.
            if (context.Module is null)
            {
                return Task.FromResult(true);
            }

            // Module "Mod" and name "Key" give "Mod\Key", with Module set to "Mod".
            item.Name = context.Module.Name + $"\\{item.Name}";
            item.Module = context.Module.Name;

            return Task.FromResult(true);
        }

        protected override async Task OnReadAfterAllAsync(IEnumerable<Variable> changedItems, bool initialSync)
        {
            await Task.CompletedTask;

            var variableValues = await Database.VariableValues.GetAsync();

            foreach (var variableValue in variableValues)
            {
                // Values are matched to variables by exact name, and the variable list is fetched
                // again on each pass.
                var variable = Database.Variables.Get().FirstOrDefault(m => m.Name == variableValue.Name);

                // A value with no matching variable is left untouched.
                if (variable != null)
                {
                    // Only update variables whose value is stored in the database
                    if (variable.Database)
                    {
                        variable.Value = variableValue.Value;

                        await Database.UpdateAsync(variable);
                    }
                    else
                    {
                        // This isn't a variable that uses database storage so delete it
                        await Database.DeleteAsync(variableValue);
                    }
                }
            }

            // The first sync skips the refresh.
            if (!initialSync)
            {
                // Only Global-scope changes touch session state, so changes in other scopes stop
                // here.
                if (changedItems.Any(m => m.Scope == VariableScope.Global))
                {
                    // The session state for global variables needs updated
                    await _apiService.UpdateSessionState();

                    _securityProxy.RestartAsync();

                    // Refresh the dashboard to get new variable values
                    foreach (var dashboard in Database.Dashboards.Where(m => m.Status == DashboardStatus.Running && m.AutoDeploy).ToArray())
                    {
                        _dashboardManager.Refresh(dashboard);
                    }
                }
            }
            // The discarded task runs after this method returns, so it creates its own scope and
            // database instead of using this instance's.
            _ = Task.Run(() =>
            {
                using var scope = ServiceProvider.CreateScope();
                var secretManager = scope.ServiceProvider.GetRequiredService<UniversalAutomation.ISecretManagerService>();
                var database = scope.ServiceProvider.GetRequiredService<PowerShellUniversal.IDatabase>();

                foreach (var variable in database.Variables.ToArray().Where(m => m.Vault != null))
                {
                    variable.Secret = true;
                    // MissingSecret is true when the vault holds no secret under the variable's
                    // name.
                    variable.MissingSecret = !secretManager.SecretExists(variable.Vault, variable.Name);
                    database.Variables.Update(variable);
                }

            });
        }

        public override string FileName => "variables.ps1";

        /// <summary>
        /// Returns a snapshot of the table taken at the time of the call.
        /// </summary>
        protected override IEnumerable<Variable> GetExistingItems()
        {
            return Database.Variables.ToArray();
        }
    }
}
