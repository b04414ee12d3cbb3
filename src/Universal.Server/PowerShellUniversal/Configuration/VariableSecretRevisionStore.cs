/*
 * Keeps a random revision token in a database table for each variable that names a vault, keyed by
 * a hash of vault and name. GetRevision reads the token and gives an empty string when there is no
 * vault or no stored row. AdvanceAsync replaces the token with a new one, inserting the row on
 * first use and otherwise updating only its revision.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Configuration
{
    [Service(typeof(VariableSecretRevisionStore))]
    public sealed class VariableSecretRevisionStore
    {
        private readonly IDatabase _database;

        public VariableSecretRevisionStore(IDatabase database)
        {
            _database = database;
        }

        public string GetRevision(Variable variable)
        {
            ArgumentNullException.ThrowIfNull(variable);

            // This returns early because GetKey would throw for a missing vault, and here that
            // case is treated as having no revision.
            if (string.IsNullOrWhiteSpace(variable.Vault))
            {
                return string.Empty;
            }

            var key = GetKey(variable);
            return _database.GetTable<VariableSecretRevision>().FirstOrDefault(item => item.Key == key)?.Revision ?? string.Empty;
        }

        public async Task AdvanceAsync(Variable variable)
        {
            var key = GetKey(variable);
            var table = _database.GetTable<VariableSecretRevision>();
            var existing = table.FirstOrDefault(item => item.Key == key);
            // Each call draws a fresh GUID, formatted as 32 hex digits with no dashes, so the new
            // value always differs from any earlier one.
            var revision = Guid.NewGuid().ToString("N");

            if (existing == null)
            {
                await table.InsertAsync(new VariableSecretRevision
                {
                    Key = key,
                    Revision = revision
                }).ConfigureAwait(false);
                return;
            }

            existing.Revision = revision;
            await table.UpdateAsync(existing, item => item.Revision).ConfigureAwait(false);
        }

        private static string GetKey(Variable variable)
        {
            ArgumentNullException.ThrowIfNull(variable);
            ArgumentException.ThrowIfNullOrWhiteSpace(variable.Name);
            ArgumentException.ThrowIfNullOrWhiteSpace(variable.Vault);

            // The JSON array keeps the two parts apart, so vault "ab" with name "c" hashes
            // differently from vault "a" with name "bc". Upper-casing makes the key ignore case.
            var material = JsonConvert.SerializeObject(new[] {
                variable.Vault.ToUpperInvariant(),
                variable.Name.ToUpperInvariant()
            });

            // The SHA-256 digest becomes 64 uppercase hex characters.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
        }
    }
}
