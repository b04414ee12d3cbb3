/*
 * Handles create, read, update and delete for Variable models, with each public operation gated by
 * a platform.variables permission attribute. A write first hands the value to a vault through
 * SetSecret when one is named. It then stores the Variable row and, for Database variables, a
 * VariableValue row keyed by name. Next it may queue RefreshResources on the local job service,
 * and last it writes the variable set to file through a per-call serializer when the context asks
 * for serialization. RefreshResources pushes variables into API session state, the security proxy
 * and auto-deployed dashboards, then recomputes the secret flags of vault-backed variables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Management.Automation;
using System.Security;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using UniversalAutomation;
using Universal;
using UniversalDashboard.Interfaces;
using PSCredential = System.Management.Automation.PSCredential;
using Variable = PowerShellUniversal.Variable;

namespace UniversalAutomation.Services
{
    /// <summary>
    /// Registered as a transient IModelService&lt;Variable&gt;, so each resolution from the
    /// container builds a new instance with its own injected services.
    /// </summary>
    [Service(typeof(IModelService<Variable>), ServiceLifetime.Transient, true)]
    public class VariableService : IModelService<Variable>
    {
        private IServiceProvider _serviceProvider;
        private IDatabase _database;
        private IApiService _apiService;
        private ISecurityProxy _securityProxy;
        private IDashboardManager _dashboardManager;
        private INodeNameService _nodeNameService;
        private ISecretManagerService _secretManagerService;
        private IJobService _jobService;

        /// <summary>
        /// The service provider is kept only so each operation can open its own scope and resolve
        /// IPowerShellSerializer from it.
        /// </summary>
        public VariableService(IServiceProvider serviceProvider, IDatabase database, IApiService apiService, ISecurityProxy securityProxy,
            IDashboardManager dashboardManager, INodeNameService nodeNameService, ISecretManagerService secretManagerService,
            IJobService jobService)
        {
            _serviceProvider = serviceProvider;
            _database = database;
            _apiService = apiService;
            _securityProxy = securityProxy;
            _dashboardManager = dashboardManager;
            _nodeNameService = nodeNameService;
            _secretManagerService = secretManagerService;
            _jobService = jobService;
        }

        [Permission("platform.variables", "create")]
        public async Task<Variable> CreateAsync(ModelOperationContext<Variable> item)
        {
            var variable = item.Item;
            // The scope is disposed when the method returns, so the serializer resolved from it
            // lives only for this one call.
            using var scope = _serviceProvider.CreateScope();

            var serializer = scope.ServiceProvider.GetRequiredService<IPowerShellSerializer>();

            // Force skips the uniqueness check, and the check compares lower-cased names, so
            // "Path" and "path" count as the same name.
            if (!variable.Force)
            {
                var existingVar = _database.Variables
                    .Where(v => v.Name.ToLower() == variable.Name.ToLower()).FirstOrDefault();

                if (existingVar != null)
                {
                    throw new Exception($"Variable with the name: \"{variable.Name}\" already exists, a unique name is required");
                }
            }

            // An empty or null Type is stored as System.String.
            if (String.IsNullOrEmpty(variable.Type))
            {
                variable.Type = "System.String";
            }
            else if (variable.Type.Equals("System.Collections.ArrayList"))
            {
                // For ArrayList the Value is read as JSON text and rewritten as PowerShell CLIXML,
                // e.g. "[1,2]" becomes a serialized two-item list; if parsing throws, as for null
                // or non-JSON text, the Value stays as it came in.
                try
                {
                    var array      = JsonConvert.DeserializeObject<ArrayList>(variable.Value);
                    variable.Value = PSSerializer.Serialize(array);
                }
                catch
                {
                    variable.Value = variable.Value;
                }
            }

            // SetSecret runs before the insert, so a vault value is cleared from the model before
            // the row is written, and a vault failure throws before anything is stored.
            if (item.Serialize)
            {
                SetSecret(variable, _secretManagerService);
            }

            // The inserted row returned by the database replaces the local reference and is what
            // the method returns.
            variable =  await _database.Variables.InsertAsync(variable);

            // Runs after SetSecret, so a vault-backed variable writes a null Value here, and the
            // lookup below matches on name alone, as UpdateAsync does.
            if (variable.Database && item.Serialize)
            {
                var varValue = _database
                    .FirstOrDefault<VariableValue>(m => m.Name == variable.Name);

                // A VariableValue row is keyed by name, so a leftover row with the same name is
                // overwritten rather than duplicated.
                if (varValue == null)
                {
                    varValue = new VariableValue();
                    varValue.Name = variable.Name;
                    varValue.Value = variable.Value;
                    await _database.InsertAsync(varValue);
                }
                else
                {
                    varValue.Name = variable.Name;
                    varValue.Value = variable.Value;
                    await _database.UpdateAsync(varValue);
                }
            }

            // True when this node's own Computer entry reports Connected; the refresh job is
            // queued only when it does not, the variable has no vault and its scope is Local.
            var computers = _database.GetTable<Computer>().FirstOrDefault(m => m.Name == _nodeNameService.GetNodeName()).Status == ComputerStatus.Connected;

            if (!computers && String.IsNullOrEmpty(variable.Vault) && variable.Scope == VariableScope.Local)
            {
                StartRefreshJob(item.Item);
            }

            // Does nothing unless the context asks for serialization.
            await Serialize(item, _database, serializer);

            return variable;
        }

        /// <summary>
        /// Moves the value into the vault named by Vault and strips it from the model. Only
        /// non-empty values of types other than PSCredential, and PSCredentials with both a user name and a password,
        /// are stored. Throws when the secret manager reports failure, and nothing has been
        /// inserted or updated at that point.
        /// </summary>
        static void SetSecret(Variable variable, ISecretManagerService secretManagerService)
        {
            if (String.IsNullOrEmpty(variable.Vault))
            {
                return;
            }

            if (variable.Type != "PSCredential" && !string.IsNullOrEmpty(variable.Value))
            {
                if (!secretManagerService.SetSecret(variable.Name, variable.Value, variable.Vault))
                {
                    throw new Exception("Failed to set variable in secret management.");
                }
            }
            else if (variable.Type == "PSCredential" && !string.IsNullOrEmpty(variable.Password) && !string.IsNullOrEmpty(variable.UserName))
            {
                                // PSCredential takes a SecureString, so the plain password is
                                // copied into one a character at a time.
                                var password = new SecureString();
                foreach (var c in variable.Password)
                    password.AppendChar(c);

                                var credential = new PSCredential(variable.UserName, password);

                                if (!secretManagerService.SetSecret(variable.Name, credential, variable.Vault))
                                {
                                    throw new Exception("Failed to set variable in secret management.");
                                }
            }

            // These lines run whenever a vault is named, even if neither branch stored anything,
            // e.g. a String variable with an empty Value still ends with Secret true and Value
            // null; RefreshResources later recomputes MissingSecret from the vault.
            variable.Secret = true;
            variable.Value = null;
            variable.UserName = null;
            variable.Password = null;
            variable.MissingSecret = false;
        }

        /// <summary>
        /// Name is passed to the serializer as the key selector for the Variable set it writes to
        /// file.
        /// </summary>
        static async Task Serialize(ModelOperationContext<Variable> item, IDatabase database, IPowerShellSerializer serializer)
        {
            if (item.Serialize)
            {
                await serializer.SerializeToFileAsync<Variable, string>(m => m.Name);
            }
        }

        [Permission("platform.variables", "delete")]
        public async Task DeleteAsync(ModelOperationContext<Variable> item)
        {
            var variable = item.Item;
            using var scope = _serviceProvider.CreateScope();
            var serializer = scope.ServiceProvider.GetRequiredService<IPowerShellSerializer>();

            if (item.Serialize)
            {
                // The vault secret is removed only for serialized deletes, and only when the
                // caller asked for it or the vault is the one named "Database".
                if (variable.DeleteSecret || variable.Vault == "Database")
                {
                    _secretManagerService.DeleteSecret(variable.Vault, variable.Name);
                }
            }
            if (variable.Database)
            {
                // Every VariableValue sharing the name is removed before the Variable row itself.
                var varValues = _database.VariableValues.Get().Where(m => m.Name == variable.Name);

                foreach (var varValue in varValues)
                {
                    await _database.VariableValues.DeleteAsync(varValue);
                }
            }
            await _database.Variables.DeleteAsync(variable);

            // Unlike CreateAsync, this check does not look at the node's connection status.
            if (String.IsNullOrEmpty(variable.Vault) && variable.Scope == VariableScope.Local)
            {
                StartRefreshJob(item.Item);
            }

            await Serialize(item, _database, serializer);
        }

        [Permission("platform.variables", "update")]
        public async Task<Variable> UpdateAsync(ModelOperationContext<Variable> item)
        {
            var variable = item.Item;
            using var scope = _serviceProvider.CreateScope();
            var serializer = scope.ServiceProvider.GetRequiredService<IPowerShellSerializer>();

            // This runs before SetSecret, so the VariableValue row receives the incoming Value,
            // whereas CreateAsync writes it after the value has been stripped for a vault.
            if (variable.Database && item.Serialize)
            {
                var varValue = _database.FirstOrDefault<VariableValue>(m => m.Name == variable.Name);

                if (varValue == null)
                {
                    varValue = new VariableValue();
                    varValue.Name = item.Item.Name;
                    varValue.Value = item.Item.Value;
                    await _database.InsertAsync(varValue);
                }
                else
                {
                    varValue.Name = item.Item.Name;
                    varValue.Value = item.Item.Value;
                    await _database.UpdateAsync(varValue);
                }
            }
            if (item.Serialize)
            {
                SetSecret(variable, _secretManagerService);
            }
                
            // The Variable row is written after SetSecret, so a vault-backed value is already
            // cleared from the model when it is saved.
            await _database.UpdateAsync(variable);
                
            if (String.IsNullOrEmpty(variable.Vault) && variable.Scope == VariableScope.Local)
            {
                StartRefreshJob(item.Item);
            }

            await Serialize(item, _database, serializer);

            return variable;
        }

        [Permission("platform.variables", "read")]
        public async Task<Variable> Get(LongRequest id)
        {
            // The request is converted to a long id before the table lookup.
            var variable = await _database.GetTable<Variable>().GetAsync((long)id);
            return variable;
        }

        [Permission("platform.variables", "read")]
        public async Task<IEnumerable<Variable>> GetAll()
        {
            var variable = await _database.GetTable<Variable>().GetAsync();
            return variable;
        }

        /// <summary>
        /// The scope check repeats the callers' own, so a direct call with a non-Local variable
        /// queues nothing.
        /// </summary>
        private void StartRefreshJob(Variable variable)
        {
            if (variable.Scope != VariableScope.Local)
            {
                return;
            }

            // RefreshResources is queued as a local job on a VariableService instead of being
            // awaited inside the write operation.
            _jobService.EnqueueLocal<VariableService>(m => m.RefreshResources());
        }

        /// <summary>
        /// Runs its steps in order: session state, then the security proxy restart, then dashboard
        /// refreshes, then secret flags.
        /// </summary>
        public async Task RefreshResources()
        {
            await _apiService.UpdateSessionState();
            await _securityProxy.RestartAsync();

            // ToArray fixes the set of deployed auto-deploy dashboards before the awaited
            // refreshes start, and they are refreshed one at a time.
            foreach (var dashboard in _database.Dashboards.Where(m => m.Status == DashboardStatus.Deployed && m.AutoDeploy).ToArray())
            {
                await _dashboardManager.Refresh(dashboard);
            }

            // Any non-null Vault matches here, including an empty string, which the other methods
            // treat as having no vault; each match is marked secret, and MissingSecret is set when
            // the vault lacks its name.
            await _database.Variables.UpdateWhereAsync(x => x.Vault != null, (variable) =>
            {
                variable.Secret = true;
                variable.MissingSecret = !_secretManagerService.SecretExists(variable.Vault, variable.Name);
            });
        }
    }
}
