/*
 * Resolves an AES key from the options and app settings, prints it Base64-encoded to standard
 * output, and then checks it against the configured database by trying to decrypt up to ten stored
 * secrets. HandleAsync rejects unreadable, non-Base64 or wrongly sized keys, then hands off to
 * VerifyAgainstDatabaseAsync. That method reads values from the "Database" vault and counts how
 * many fail CanDecrypt. A secret counts as decrypted only when strict decryption succeeds and the
 * clear text is CLIXML rooted at Objs. Only a key problem or a decryption mismatch exits with 1; a
 * missing, unreachable or empty database exits with 0.
 */
using System.CommandLine;
using System.Runtime.CompilerServices;
using System.Xml;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Secrets;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.Sqlite;

namespace PSUCLI {
    public class EncryptionKeyOptions : ICommandOptions {
        public string? AppSettings { get; set; }
        public string? ConnectionString { get; set; }
        public string? DatabaseType { get; set; }
        public string? EncryptionKey { get; set; }
        public string? EncryptionKeyFile { get; set; }
        public string? Password { get; set; }
        public int KeySize { get; set; }
    }

    public class EncryptionKeyHandler : ICommandOptionsHandler<EncryptionKeyOptions> {
        private const string DatabaseVault = "Database";
        /// <summary>
        /// Caps how many secrets are read and tested, so a large vault does not slow the check. A
        /// mismatch in any one of them fails the command.
        /// </summary>
        private const int MaximumSecretsToVerify = 10;
        /// <summary>
        /// The namespace the root Objs element must carry for decrypted text to be accepted as
        /// CLIXML.
        /// </summary>
        private const string CliXmlNamespace = "http://schemas.microsoft.com/powershell/2004/04";

        public async Task<int> HandleAsync(EncryptionKeyOptions options, CancellationToken cancellationToken) {
            ArgumentNullException.ThrowIfNull(options);

            // Messages and warnings go to standard error, so standard output carries only the
            // Base64 key and can be captured on its own.
            var log = Console.Error;
            var settings = AdminCommandUtilities.LoadSettings(options.AppSettings, log);

            byte[] key;
            bool legacyKey;
            try {
                key = AdminCommandUtilities.ResolveEncryptionKey(
                    options.EncryptionKeyFile, options.EncryptionKey, options.Password, options.KeySize,
                    settings, log, out legacyKey);
            } catch (UnauthorizedAccessException ex) {
                log.WriteLine(ex.Message + " The encryption key file is readable only by SYSTEM, Administrators and the service account. Run psu from an elevated prompt.");
                return 1;
            } catch (FormatException) {
                log.WriteLine("The encryption key is not valid Base64.");
                return 1;
            }

            // These are the AES-128, AES-192 and AES-256 key lengths. For example, a 20-byte key
            // is rejected here, before it is ever printed.
            if (key.Length != 16 && key.Length != 24 && key.Length != 32) {
                log.WriteLine($"The encryption key is {key.Length} bytes. AES keys must be 16, 24 or 32 bytes.");
                return 1;
            }

            if (legacyKey) {
                log.WriteLine("WARNING: This is the legacy static key, shared by every installation that uses it.");
            }
            log.WriteLine("WARNING: Anyone with this key and access to the database can decrypt its secrets. Do not share or log it.");
            // The key is printed before verification runs, so it appears on standard output even
            // when verification later returns 1.
            Console.Out.WriteLine(Convert.ToBase64String(key));

            return await VerifyAgainstDatabaseAsync(options, settings, key, log, cancellationToken).ConfigureAwait(false);
        }

        private static async Task<int> VerifyAgainstDatabaseAsync(EncryptionKeyOptions options, AdminSettings settings, byte[] key, TextWriter log, CancellationToken cancellationToken) {
            List<string> secrets;
            try {
                var (connectionString, databaseType) = AdminCommandUtilities.ResolveDatabase(options.ConnectionString, options.DatabaseType, settings);
                // The type is compared trimmed and case-insensitively, so " SQLite " also takes
                // this path.
                if (string.Equals(databaseType.Trim(), "sqlite", StringComparison.OrdinalIgnoreCase)) {
                    // Creating a connection to a missing file would create an empty database.
                    var path = new SqliteConnectionStringBuilder(connectionString).DataSource;
                    if (!File.Exists(path)) {
                        log.WriteLine("No database was found at " + path + ", so the key could not be verified.");
                        return 0;
                    }
                }

                await using var database = AdminCommandUtilities.CreateDatabaseContext(options.ConnectionString, options.DatabaseType, settings);
                // The query is read-only, so no tracking is needed. Take runs after the filter, so
                // at most ten non-null values from the Database vault are loaded.
                secrets = await database.SecretVariables.AsNoTracking()
                    .Where(secret => secret.Vault == DatabaseVault && secret.Value != null)
                    .Select(secret => secret.Value!)
                    .Take(MaximumSecretsToVerify)
                    .ToListAsync(cancellationToken).ConfigureAwait(false);
            } catch (Exception ex) when (ex is System.Data.Common.DbException or RetryLimitExceededException or ArgumentException or InvalidOperationException) {
                // The key itself is valid, so a database that cannot be reached must not
                // fail the command.
                log.WriteLine("The key could not be verified against the database: " + (ex.InnerException ?? ex).Message);
                return 0;
            }

            if (secrets.Count == 0) {
                log.WriteLine("The database has no stored secrets, so the key could not be verified.");
                return 0;
            }

            // For example, if 10 secrets are checked and 3 fail, the warning reads "3 of 10" and
            // the command exits with 1.
            var failures = secrets.Count(secret => !CanDecrypt(secret, key));
            if (failures == 0) {
                log.WriteLine($"The key decrypts the stored secrets ({secrets.Count} checked).");
                return 0;
            }

            log.WriteLine($"WARNING: The key does not decrypt {failures} of {secrets.Count} stored secrets. It does not match this database.");
            return 1;
        }

        private static bool CanDecrypt(string cipherText, byte[] key) {
            // Both checks must pass. The clear text is only inspected when TryDecryptStrict
            // returns true.
            return DatabaseEncryption.TryDecryptStrict(cipherText, key, out var clearText) && IsCliXml(clearText!);
        }

        internal static bool IsCliXml(string value) {
            // DTDs are prohibited and there is no resolver, so input containing a DTD throws and
            // yields false, and no external resource is fetched.
            var settings = new XmlReaderSettings {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            try {
                using var reader = XmlReader.Create(new StringReader(value), settings);
                // MoveToContent skips the declaration, whitespace and comments to reach the first
                // element. Only that root element is checked, not the rest of the document.
                reader.MoveToContent();
                return reader.NodeType == XmlNodeType.Element && reader.LocalName == "Objs" && reader.NamespaceURI == CliXmlNamespace;
            } catch (XmlException) {
                return false;
            }
        }
    }
}
