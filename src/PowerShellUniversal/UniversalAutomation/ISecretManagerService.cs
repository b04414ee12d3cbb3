/*
 * Internal secret contract extending the public one with reads, existence checks, writes to named
 * vaults, vault listing, deletion and string encryption.
 */
using System.Collections.Generic;
using System.Management.Automation;
using PowerShellUniversal;

namespace UniversalAutomation
{
    public interface ISecretManagerService : IPublicSecretManagerService
    {
        /// <summary>
        /// tx is optional here and on both SetSecret overloads, so these calls can join an existing
        /// database transaction.
        /// </summary>
        T GetSecret<T>(string vault, string name, IDatabaseTransaction tx = null);

        bool SecretExists(string vault, string name);

        bool SetSecret(string name, string value, string vault, IDatabaseTransaction tx = null);

        /// <summary>
        /// Same as the string overload but stores a PSCredential.
        /// </summary>
        bool SetSecret(string name, PSCredential value, string vault, IDatabaseTransaction tx = null);

        IEnumerable<Vault> GetVaults();

        void DeleteSecret(string vault, string name);

        /// <summary>
        /// DecryptString and EncryptString work on plain strings, without naming a vault.
        /// </summary>
        string DecryptString(string cipherText);

        string EncryptString(string plainText);
    }
}
