/*
 * Manages platform variables: it creates, updates, deletes and reads variable records, keeps
 * optional per-name values in a separate value table, and pushes secrets to a vault through the
 * secret manager. Create, update and delete each take the refresh coordinator's mutation lock,
 * write to the database, and may store or delete a vault secret. For global variables with no
 * vault they then update the API session state and queue a background refresh of security,
 * auto-deployed dashboards and secret status. When the context asks for it, they also write the
 * variables out to file. The secret status pass re-checks each vault variable under the same lock
 * and skips rows whose name, vault or secret revision changed in the meantime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Security;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using PowerShellUniversal.Platform;
using UniversalAutomation;
using Universal;
using UniversalDashboard.Interfaces;

namespace PowerShellUniversal.Configuration
{
    /// <summary>
    /// Registered as a transient service, so each resolution gets its own instance and its own
    /// lazily cached dashboard manager.
    /// </summary>
    [Service(typeof(IModelService<Variable>), ServiceLifetime.Transient, true)]
    public class VariableService : IModelService<Variable>
    {
        IServiceProvider _serviceProvider;
        IDatabase _database;
        IApiService _apiService;
        Universal.ISecurityProxy _securityProxy;
        /// <summary>
        /// Not set by the constructor; it is resolved from the service provider the first time a
        /// dashboard is refreshed.
        /// </summary>
        UniversalDashboard.Interfaces.IDashboardManager _dashboardManager;
        INodeNameService _nodeNameService;
        UniversalAutomation.ISecretManagerService _secretManagerService;
        UniversalAutomation.IJobService _jobService;
        VariableSecretRevisionStore _secretRevisions;
        VariableRefreshCoordinator _refreshCoordinator;

        public VariableService(IServiceProvider serviceProvider, IDatabase database, UniversalAutomation.IApiService apiService, Universal.ISecurityProxy securityProxy, INodeNameService nodeNameService, UniversalAutomation.ISecretManagerService secretManagerService, UniversalAutomation.IJobService jobService, VariableSecretRevisionStore secretRevisions, VariableRefreshCoordinator refreshCoordinator)
        {
            _serviceProvider = serviceProvider;
            _database = database;
            _apiService = apiService;
            _securityProxy = securityProxy;
            _nodeNameService = nodeNameService;
            _secretManagerService = secretManagerService;
            _jobService = jobService;
            _secretRevisions = secretRevisions;
            _refreshCoordinator = refreshCoordinator;
        }

        [Permission("platform.variables", "create")]
        public async Task<Variable> CreateAsync(ModelOperationContext<Variable> item)
        {
            // The lock is taken before the null check and released only when the method returns,
            // so the database writes, the vault write, the refresh start and the file
            // serialization all run under it.
            using var mutationLock = await _refreshCoordinator.AcquireMutationLockAsync();
            var variable = item.Item;
            if (variable == null)
                return default;

            using var scope = _serviceProvider.CreateScope();
            var serializer = scope.ServiceProvider.GetRequiredService<UniversalAutomation.IPowerShellSerializer>();
            // Names are compared case-insensitively here, so "Path" collides with "path"; with
            // Force set, the existing row's Id is reused and the record is updated instead of
            // inserted.
            var existing = _database.Variables.FirstOrDefault(v => v.Name.ToLower() == variable.Name.ToLower());
            if (variable.Force == false && existing != null)
                throw new Exception($"Variable with the name: \"{variable.Name}\" already exists, a unique name is required");

            if (string.IsNullOrEmpty(variable.Type))
                variable.Type = "System.String";
            else if (variable.Type.Equals("System.Collections.ArrayList") && variable.Value != null) {
                // This is only for powershell, the secrets create will handle this for vault secrets.
                try {
                    // A JSON array value such as ["a","b"] is turned into PowerShell's serialized
                    // form; text that is not valid JSON is caught and left as it was.
                    var values = JsonConvert.DeserializeObject<ArrayList>(variable.Value);
                    variable.Value = PSSerializer.Serialize(values);
                } catch {
                    variable.Value = variable.Value;
                }
            }


            // For a vault variable this clears Value, UserName and Password before the insert or
            // update, so the variables table gets no plaintext value.
            if (item.Serialize)
                await SetSecretAsync(variable, _secretManagerService);

            if (existing == null)
            {
                variable = await _database.Variables.InsertAsync(variable);
            }
            else
            {
                variable.Id = existing.Id;
                await _database.Variables.UpdateAsync(variable);
            }
                

            // Create a value only when database is true
            if (variable.Database == true && item.Serialize)
            {
                // Any value row with the same name counts as existing. Otherwise a new row
                // is inserted.
                var value = _database.FirstOrDefault<VariableValue>(m => m.Name == variable.Name);
                // The lookup is by exact name, unlike the case-insensitive check against the
                // variables table above.
                if (value == null)
                {
                    value = new VariableValue();
                    value.Name = variable.Name;
                    value.Value = variable.Value;
                    await _database.InsertAsync(value);
                }
                else
                {
                    value.Name = variable.Name;
                    value.Value = variable.Value;
                    await _database.UpdateAsync(value);
                }
            }

            // Also notify vault variables should refresh resources and
            // update the SessionState
            if (_database.GetTable<Computer>().FirstOrDefault(m => m.Name == _nodeNameService.GetNodeName())?.Status != ComputerStatus.Restarting && string.IsNullOrEmpty(variable.Vault) && variable.Scope == VariableScope.Global)
                await StartRefreshJobAsync(item.Item);

            // Runs after the database writes and the refresh, and only writes anything when the
            // context's Serialize flag is set.
            await Serialize(item, serializer);

            return variable;
        }

        /// <summary>
        /// Returns at once for variables with no vault. A non-credential value is written only when
        /// it is non-empty. A PSCredential is written only when UserName is set. A false result
        /// from the secret manager throws before any field is cleared. After a successful write the
        /// secret revision is advanced, which RefreshSecretStatusAsync uses to tell whether its
        /// check went stale.
        /// </summary>
        private async Task SetSecretAsync(Variable variable, UniversalAutomation.ISecretManagerService secretManagerService)
        {
            if (string.IsNullOrEmpty(variable.Vault))
                return;

            if (variable.Type != "PSCredential" && !string.IsNullOrEmpty(variable.Value))
            {
                if (!secretManagerService.SetSecret(variable.Name, variable.Value, variable.Vault)) {
                    throw new Exception($"Failed to set variable in secret management.");
                }

                await _secretRevisions.AdvanceAsync(variable).ConfigureAwait(false);
            } 
            else if (variable.Type == "PSCredential" && !string.IsNullOrEmpty(variable.UserName))
            {
                // Stays empty when PasswordNotRequired is set or no password was given, so the
                // credential is stored with a blank password.
                var password = new SecureString();
                if (!variable.PasswordNotRequired && !string.IsNullOrEmpty(variable.Password))
                {
                    foreach (var ch in variable.Password) 
                        password.AppendChar(ch);
                }

                var credentials = new PSCredential(variable.UserName, password);

                if (!secretManagerService.SetSecret(variable.Name, credentials, variable.Vault))
                {
                    throw new Exception($"Failed to set variable in secret management.");
                }

                await _secretRevisions.AdvanceAsync(variable).ConfigureAwait(false);
            }

            // Reached even when neither branch wrote anything, for example a string vault variable
            // with an empty value: it is still marked as a secret with its fields cleared and
            // MissingSecret false.
            variable.Secret = true;
            variable.Value = null;
            variable.UserName = null;
            variable.Password = null;
            variable.MissingSecret = false;
        }

        [Permission("platform.variables", "delete")]
        public async Task DeleteAsync(ModelOperationContext<Variable> item)
        {
            using var mutationLock = await _refreshCoordinator.AcquireMutationLockAsync();
            var variable = item.Item;
            if (variable == null)
                return;

            using var scope = _serviceProvider.CreateScope();
            var serializer = scope.ServiceProvider.GetRequiredService<UniversalAutomation.IPowerShellSerializer>();

            if (item.Serialize) {
                // The vault secret is removed only when serializing and either DeleteSecret is set
                // or the vault is named "Database"; otherwise only the database records go.
                if (variable.DeleteSecret || variable.Vault == "Database") {
                    _secretManagerService.DeleteSecret(variable.Vault, variable.Name);
                }
            }
            

            if (variable.Database)
            {
                // Every value row whose name matches exactly is removed.
                var values = _database.VariableValues.Get().Where(m => m.Name == variable.Name);
                foreach(var value in values)
                    await _database.VariableValues.DeleteAsync(value);
            }

            await _database.Variables.DeleteAsync(variable);

            // Also notify vault variables should refresh resources and
            // update the SessionState
            if (string.IsNullOrEmpty(variable.Vault) && variable.Scope == VariableScope.Global)
                await StartRefreshJobAsync(item.Item);

            await Serialize(item, serializer);
        }

        [Permission("platform.variables", "update")]
        public async Task<Variable> UpdateAsync(ModelOperationContext<Variable> item)
        {
            using var mutationLock = await _refreshCoordinator.AcquireMutationLockAsync();
            var variable = item.Item;
            if (variable == null)
                return null;

            using var scope = _serviceProvider.CreateScope();
            var serializer = scope.ServiceProvider.GetRequiredService<UniversalAutomation.IPowerShellSerializer>();

            // The value row is written when serializing, or when the change comes neither from a
            // module nor from a file. Otherwise the stored value row, if there is one, replaces
            // the incoming Value.
            if (variable.Database && (item.Serialize || !item.Module && item.FileName == null))
            {
                await SetDatabaseVariableValueAsync(variable);
            }
            else if (variable.Database)
            {
                // When updating the computer, set the value, don't store it we aren't serializing this to disk or database values
                var existing = _database.FirstOrDefault<VariableValue>(m => m.Name == variable.Name);
                if (existing != null)
                    variable.Value = existing.Value;
            }

            if (item.Serialize)
                await SetSecretAsync(variable, _secretManagerService);

            if (item.Serialize)
            {
                // A full row update happens only when serializing.
                await _database.UpdateAsync(variable);
            }
            else
            {
                // Only the Value column is written. If no row has this Id, the passed object
                // itself is used as the target.
                var existing = _database.GetTable<Variable>().Get(variable.Id) ?? variable;
                existing.Value = variable.Value;
                await _database.GetTable<Variable>().UpdateAsync(existing, x => x.Value);
            }

            // Also notify vault variables should refresh resources and
            // update the SessionState
            if (string.IsNullOrEmpty(variable.Vault) && variable.Scope == VariableScope.Global)
                await StartRefreshJobAsync(item.Item);

            await Serialize(item, serializer);
            return variable;
        }

        /// <summary>
        /// Upserts the value row matched by exact name, with the same logic CreateAsync uses
        /// inline.
        /// </summary>
        async Task SetDatabaseVariableValueAsync(Variable variable)
        {
            var value = _database.FirstOrDefault<VariableValue>(m => m.Name == variable.Name);
            if (value == null)
            {
                value = new VariableValue();
                value.Name = variable.Name;
                value.Value = variable.Value;
                await _database.InsertAsync(value);
            }
            else
            {
                value.Name = variable.Name;
                value.Value = variable.Value;
                await _database.UpdateAsync(value);
            }
        }

        [Permission("platform.variables", "read")]
        public async Task<Variable> Get(LongRequest id)
        {
            return await _database.GetTable<Variable>().GetAsync((long)id);
        }

        [Permission("platform.variables", "read")]
        public async Task<IEnumerable<Variable>> GetAll()
        {
            return await _database.GetTable<Variable>().GetAsync();
        }

        private static async Task Serialize(ModelOperationContext<Variable> item, UniversalAutomation.IPowerShellSerializer serializer)
        {
            if (item.Serialize)
            {
                // Only a key selector is passed, not the item, so this writes the variable set
                // keyed by Name rather than the single changed variable.
                await serializer.SerializeToFileAsync<Variable, string>(m => m.Name);
            }
        }

        private async Task StartRefreshJobAsync(Variable variable)
        {
            // Callers pass item.Item, so this scope check guards the refresh independently of the
            // caller's own condition.
            if (variable.Scope != VariableScope.Global)
                return;

            // When the coordinator accepts the deferral, this call performs neither the session
            // state update nor the job.
            if (_refreshCoordinator.TryDeferResourceRefresh())
                return;

            // The session state is updated inline, and the slower non-API refresh is queued as a
            // local job on a VariableService resolved by the job service.
            await _apiService.UpdateSessionState();
            _jobService.EnqueueLocal<VariableService>(m => m.RefreshNonApiResources());
        }

        /// <summary>
        /// Performs the same steps as the queued job, with the session state update first, but
        /// awaited directly.
        /// </summary>
        public async Task RefreshResources()
        {
            await _apiService.UpdateSessionState();
            await RefreshNonApiResources();
        }

        public async Task RefreshNonApiResources()
        {
            await RefreshNonApiResourcesCoreAsync();
            await RefreshSecretStatusAsync();
        }

        async Task RefreshNonApiResourcesCoreAsync()
        {
            // The security proxy restarts first. Then each auto-deploy dashboard is refreshed only
            // if the manager reports it as Started; stopped or unknown dashboards are skipped.
            await _securityProxy.RestartAsync();

            var dashboards = _database.Dashboards.Where(m => m.AutoDeploy).ToArray();
            foreach (var dashboard in dashboards)
            {
                // Taken when a dashboard is refreshed: the apps' manager comes with the apps part.
                _dashboardManager ??= _serviceProvider.GetRequiredService<UniversalDashboard.Interfaces.IDashboardManager>();
                var currentDashboard = _dashboardManager.GetDashboard(dashboard.Id);
                if (currentDashboard?.Status == DashboardStatus.Started)
                    await _dashboardManager.Refresh(dashboard);
            }
        }

        public async Task RefreshConfigurationResourcesAsync(bool refreshResources, bool refreshSecrets)
        {
            if (refreshResources && refreshSecrets)
            {
                // The secret check is moved onto the thread pool so it runs alongside the resource
                // refresh. WhenAll waits for both and surfaces either failure.
                var secretsTask = Task.Run(RefreshSecretStatusAsync);
                await Task.WhenAll([RefreshNonApiResourcesCoreAsync(), secretsTask]);
                return;
            }

            if (refreshResources)
                await RefreshNonApiResourcesCoreAsync();
            else if (refreshSecrets)
                await RefreshSecretStatusAsync();
        }

        async Task RefreshSecretStatusAsync()
        {
            // Works on a snapshot array, so variables created during the pass are not visited.
            foreach (var variable in _database.Variables.Get().ToArray())
            {
                var vault = variable.Vault;
                if (string.IsNullOrEmpty(vault))
                    continue;

                var id = variable.Id;
                var name = variable.Name;
                // The revision is read before the vault is queried, so any secret write that lands
                // during the query changes it and the result is discarded.
                var secretRevision = _secretRevisions.GetRevision(variable);
                // The vault is queried outside the lock, so a slow secret manager does not hold up
                // concurrent create, update or delete calls.
                var missingSecret = !_secretManagerService.SecretExists(vault, name);

                // Declared inside the loop body, so the lock is released after each variable
                // rather than held for the whole pass.
                using var mutationLock = await _refreshCoordinator.AcquireMutationLockAsync();
                var current = _database.Variables.Get(id);
                // Skips the variable if it was deleted, renamed, moved to another vault, or had
                // its secret rewritten since the snapshot.
                if (current == null || current.Name != name || current.Vault != vault || _secretRevisions.GetRevision(current) != secretRevision)
                    continue;

                // The filter repeats the id, name and vault match, so the write only lands on the
                // row just checked.
                await _database.Variables.UpdateWhereAsync(
                    current => current.Id == id && current.Name == name && current.Vault == vault,
                    current =>
                    {
                        current.Secret = true;
                        current.MissingSecret = missingSecret;
                    });
            }
        }
    }
}
