/*
 * Secret access. The public contract only imports secrets as Variables. The internal one reads,
 * checks, sets and deletes vault secrets, lists vaults, and encrypts or decrypts strings.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;
using PowerShellUniversal;
using System.Collections;

namespace UniversalAutomation
{
    [ServiceContract]
    public interface IPublicSecretManagerService
    {
        ValueTask<List<Variable>> ImportSecrets();
    }

    public interface ISecretManagerService : IPublicSecretManagerService
    {
        /// <summary>
        /// Reads and writes accept an optional IDatabaseTransaction, null by default.
        /// </summary>
        T GetSecret<T>(string vault, string name, IDatabaseTransaction tx = null);
        bool SecretExists(string vault, string name);
        /// <summary>
        /// SetSecret also has a PSCredential overload and reports a bool.
        /// </summary>
        bool SetSecret(string name, string value, string vault, IDatabaseTransaction tx = null);
        bool SetSecret(string name, System.Management.Automation.PSCredential value, string vault, IDatabaseTransaction tx = null);
        IEnumerable<Vault> GetVaults();
        void DeleteSecret(string vault, string name);
        string DecryptString(string cipherText);
        string EncryptString(string plainText);
    }
}
