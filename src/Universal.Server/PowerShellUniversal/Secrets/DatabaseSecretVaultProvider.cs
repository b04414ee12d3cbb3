/*
 * Stores PowerShell secrets in the SecretVariable table, kept as encrypted CLIXML under a key
 * resolved once and cached for the process. Reads and writes use the caller's transaction when one
 * is given, otherwise the table directly. GetSecret decrypts and deserializes, rebuilding
 * credentials, while SetSecret upserts by name. The key comes from the first configured source
 * among a key file, a Base64 string, a Key Vault secret, a raw key string or a password.
 */
using System.Management.Automation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.PowerShell;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using PowerShellUniversal;
using PowerShellUniversal.Services;

namespace PowerShellUniversal.Secrets
{
    internal sealed class DatabaseSecretVaultProvider : ISecretVaultProvider
    {
        /// <summary>
        /// Static, so the first key resolved by any instance is reused by all instances until the
        /// process ends; later configuration changes are not picked up.
        /// </summary>
        private static byte[]? _key;
        private IDatabase _database;
        private IConfigurationService _configurationService;
        private IConfiguration _configuration;
        private ILogger _logger;
        private static readonly byte[] Salt = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public DatabaseSecretVaultProvider(IDatabase database, IConfigurationService configurationService, IConfiguration configuration, ILogger logger)
        {
            _database = database;
            _configurationService = configurationService;
            _configuration = configuration;
            _logger = logger;
        }

        /// <summary>
        /// False when the Settings table is empty, because the null-conditional yields null and
        /// null == false is false.
        /// </summary>
        public bool Supported => _database.GetTable<Settings>().FirstOrDefault()?.DisableDatabaseVault == false;

        public bool CanHandle(string vaultName)
            => VaultNames.Resolve(vaultName) == "Database";

        public IEnumerable<Vault> GetVaults()
            => Supported ? new[] { new Vault { Name = "Database" } } : Array.Empty<Vault>();

        /// <summary>
        /// Lists names and types only; values are not decrypted here.
        /// </summary>
        public IEnumerable<Variable> ImportSecrets()
            => Supported
                ? _database.GetTable<SecretVariable>().Get().Select(secret =>
                    new Variable() { Name = secret.Name, Vault = "Database", Type = secret.Type, Secret = true })
                : Array.Empty<Variable>();

        /// <summary>
        /// vaultName is not part of the lookup; rows match on Name alone.
        /// </summary>
        public bool SecretExists(string vaultName, string name)
        {
            return _database.GetTable<SecretVariable>()
                .Where(m => m.Name == name)
                .Exists();
        }

        public T GetSecret<T>(string vaultName, string name, IDatabaseTransaction tx = null)
        {
            // Queries through the caller's transaction when one is given, otherwise the table
            // directly; SetSecret branches the same way.
            var secret = tx != null
                ? tx.FirstOrDefault<SecretVariable>(m => m.Name == name)
                : _database.GetTable<SecretVariable>()
                    .Where(m => m.Name == name)
                    .FirstOrDefault();

            if (secret == null)
            {
                return default(T);
            }

            var plainText = DecryptString(secret.Value);

            if (plainText == null)
            {
                return default(T);
            }

            var deserialized = PSSerializer.Deserialize(plainText);

            // When T is PSCredential and the result is a PSObject, a new credential is built from
            // its UserName and Password properties; Password may be a SecureString or a plain
            // string that is converted.
            if (deserialized is PSObject psObject && typeof(T) == typeof(PSCredential))
            {
                var username = psObject.Properties["UserName"].Value as string;
                var password = psObject.Properties["Password"].Value as System.Security.SecureString
                    ?? (psObject.Properties["Password"].Value as string).ToSecureString();

                return (T)Convert.ChangeType(new PSCredential(username, password), typeof(T));
            }

            // Any other type is cast directly, which throws InvalidCastException when the stored
            // object is not a T.
            return (T)deserialized;
        }

        public bool SetSecret(string vaultName, string name, object value, IDatabaseTransaction tx = null)
        {
            var existing = tx != null
                ? tx.FirstOrDefault<SecretVariable>(m => m.Name == name)
                : _database.GetTable<SecretVariable>()
                    .Where(m => m.Name == name)
                    .FirstOrDefault();

            // A string holding CLIXML is turned back into its object first so it is not serialized
            // twice; a plain string that fails to parse keeps its text and the exception is only
            // logged at debug level.
            if (value is string textValue)
            {
                try
                {
                    value = PSSerializer.Deserialize(textValue);
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "Failed to deserialize secret.");
                }
            }

            value = SecretValueSerializer.Normalize(value);

            var encrypted = EncryptString(PSSerializer.Serialize(value));

            if (existing == null)
            {
                existing = new SecretVariable
                {
                    Name = name,
                    Vault = "Database",
                    Value = encrypted
                };

                if (tx != null)
                {
                    tx.InsertAsync(existing).GetAwaiter().GetResult();
                }
                else
                {
                    _database.GetTable<SecretVariable>().Insert(existing);
                }
            }
            else
            {
                existing.Value = encrypted;

                if (tx != null)
                {
                    tx.UpdateAsync(existing).GetAwaiter().GetResult();
                }
                else
                {
                    _database.GetTable<SecretVariable>().Update(existing);
                }
            }

            // Returns true on both the insert and update paths; database errors propagate as
            // exceptions.
            return true;
        }

        public void DeleteSecret(string vaultName, string name)
        {
            var secret = _database.GetTable<SecretVariable>()
                .Where(m => m.Name == name)
                .FirstOrDefault();

            if (secret != null)
            {
                _database.GetTable<SecretVariable>().Delete(secret);
            }
        }

        public string EncryptString(string plainText)
            => DatabaseEncryption.Encrypt(plainText, GetKey());

        /// <summary>
        /// A null stored value yields null, which makes GetSecret return default(T).
        /// </summary>
        public string DecryptString(string cipherText)
            => cipherText == null ? null : DatabaseEncryption.Decrypt(cipherText, GetKey());

        /// <summary>
        /// Resolves the key once by precedence: key file, Base64 key, Key Vault secret URI, raw key
        /// string, then password; the first non-blank setting wins and later ones are not read.
        /// </summary>
        private byte[] GetKey()
        {
            if (_key != null)
            {
                return _key;
            }

            var filePath = _configurationService.GetSetting(ConfigurationSetting.DatabaseEncryptionKeyFile);

            if (!string.IsNullOrWhiteSpace(filePath))
            {
                _key = DatabaseEncryptionKeyFile.Read(filePath);
                return _key;
            }

            var base64 = _configurationService.GetSetting(ConfigurationSetting.DatabaseEncryptionKeyB64);

            if (!string.IsNullOrWhiteSpace(base64))
            {
                _key = Convert.FromBase64String(base64);
                return _key;
            }

            var keyVaultSecret = _configurationService.GetSetting(ConfigurationSetting.DatabaseEncryptionKeyAkv);

            if (!string.IsNullOrWhiteSpace(keyVaultSecret))
            {
                _key = DatabaseEncryptionKeyVault.Read(keyVaultSecret);
                return _key;
            }

            var databaseKey = _configurationService.GetSetting(ConfigurationSetting.DatabaseEncryptionKey);

            if (string.IsNullOrEmpty(databaseKey))
            {
                var passwordKey = _configurationService.GetSetting(ConfigurationSetting.DatabaseEncryptionPassword);
                // KeySize is read straight from configuration; when it is missing or not an
                // integer, such as "abc", the derived key is 32 bytes.
                if (!int.TryParse(_configuration["Secrets:Database:KeySize"], out var keySize))
                {
                    keySize = 32;
                }

                if (string.IsNullOrEmpty(passwordKey))
                {
                    throw new Exception("Encryption key is not configured. Please verify your appsettings.json file.");
                }

                _key = CreateKey(passwordKey, keySize);
            }
            else
            {
                // The raw string's UTF-8 bytes are the key, so a 32-character ASCII string gives
                // 32 bytes, while non-ASCII characters add more.
                _key = System.Text.Encoding.UTF8.GetBytes(databaseKey);
            }

            return _key;
        }

        /// <summary>
        /// Derives keyBytes bytes with PBKDF2 over SHA-512 from the password and the fixed Salt, so
        /// the same password yields the same key across restarts.
        /// </summary>
        private static byte[] CreateKey(string password, int keyBytes = 32)
        {
            const int Iterations = 300;
            var keyGenerator = new Rfc2898DeriveBytes(password, Salt, Iterations, HashAlgorithmName.SHA512);
            return keyGenerator.GetBytes(keyBytes);
        }
    }
}
