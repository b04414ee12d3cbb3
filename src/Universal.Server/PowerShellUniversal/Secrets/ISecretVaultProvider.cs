/*
 * Declares what a secret vault backend offers: whether it is supported, which vault names it
 * handles, vault listing, secret import, and per-name secret operations.
 */
using System.Collections.Generic;

namespace PowerShellUniversal.Secrets
{
    interface ISecretVaultProvider
    {
        bool Supported { get; }
        bool CanHandle(string vaultName);
        IEnumerable<Vault> GetVaults();
        IEnumerable<Variable> ImportSecrets();
        bool SecretExists(string vaultName, string name);
        /// <summary>
        /// Reads and writes accept an optional transaction that defaults to null.
        /// </summary>
        T GetSecret<T>(string vaultName, string name, IDatabaseTransaction tx = null);
        bool SetSecret(string vaultName, string name, object value, IDatabaseTransaction tx = null);
        void DeleteSecret(string vaultName, string name);
    }
}
