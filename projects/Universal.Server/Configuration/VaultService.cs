using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using UniversalAutomation;

namespace PowerShellUniversal.Configuration
{
    /// <summary>
    /// The secret vaults (Get/New/Set/Remove-PSUSecretVault, the admin console's vault pages): the
    /// list is every vault the secret manager knows (Database, CredMan, Azure Key Vault, the
    /// SecretManagement vaults); the registered ones are rows of the vault table, written to
    /// secretVaults.ps1.
    /// </summary>
    [Service(typeof(IModelService<Vault>), ServiceLifetime.Transient, true, RequiresDatabase = true)]
    public class VaultService : IModelService<Vault>
    {
        private readonly IDatabase _database;
        private readonly IPowerShellSerializer _serializer;
        private readonly ISecretManagerService _secretManager;

        public VaultService(IDatabase database, IPowerShellSerializer serializer, ISecretManagerService secretManager)
        {
            _database = database;
            _serializer = serializer;
            _secretManager = secretManager;
        }

        [Permission("platform.vaults", "create")]
        public async Task<Vault> CreateAsync(ModelOperationContext<Vault> context)
        {
            var vault = await _database.InsertAsync(context.Item);
            await SerializeAsync(context);
            return vault;
        }

        [Permission("platform.vaults", "update")]
        public async Task<Vault> UpdateAsync(ModelOperationContext<Vault> context)
        {
            // Set-PSUSecretVault sends the id or a lookup name and only the properties it set.
            var vault = context.Item;
            if (context.ModifiedProperties != null)
            {
                vault = await FindAsync(vault.Id, context.LookupName);
                foreach (var property in context.ModifiedProperties.Select(typeof(Vault).GetProperty))
                {
                    property.SetValue(vault, property.GetValue(context.Item));
                }
            }

            await _database.UpdateAsync(vault);
            await SerializeAsync(context);
            return vault;
        }

        [Permission("platform.vaults", "delete")]
        public async Task DeleteAsync(ModelOperationContext<Vault> context)
        {
            // Remove-PSUSecretVault -Name sends only the name.
            await _database.DeleteAsync(await FindAsync(context.Item.Id, context.Item.Name));
            await SerializeAsync(context);
        }

        private async Task<Vault> FindAsync(long id, string name)
        {
            var vault = id != 0 ? await _database.GetTable<Vault>().GetAsync(id) : _database.FirstOrDefault<Vault>(m => m.Name == name);
            return vault ?? throw new InvalidOperationException($"Secret vault '{(id != 0 ? id.ToString() : name)}' was not found.");
        }

        [Permission("platform.vaults", "read")]
        public Task<Vault> Get(LongRequest id) => Task.FromResult(_secretManager.GetVaults().FirstOrDefault(m => m.Id == (long)id));

        [Permission("platform.vaults", "read")]
        public Task<IEnumerable<Vault>> GetAll() => Task.FromResult<IEnumerable<Vault>>(_secretManager.GetVaults().ToArray());

        private async Task SerializeAsync(ModelOperationContext<Vault> context)
        {
            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<Vault, string>(m => m.Name);
            }
        }
    }
}
