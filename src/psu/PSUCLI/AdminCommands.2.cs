/*
 * Resets and lists administrator accounts directly in the server database from the command line.
 * Both handlers first load settings, which supply the connection string and database type unless
 * options override them, then open a provider-specific context. The reset path hashes the
 * password, wraps the hash in a one-string CliXml document, encrypts it with a key chosen by
 * ResolveEncryptionKey, and stores it as a secret variable named after the user, creating the
 * identity first if none matches. The list path reads identities without tracking and prints each
 * distinct administrator name.
 */
using Daldevel.Cryptography;
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Secrets;
using System;
using System.CommandLine;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PSUCLI
{
    internal static class AdminCommandUtilities
    {
        private const string AdministratorRoleName = "Administrator";
        private const string DefaultAdminUserName = "admin";
        private static readonly byte[] StaticEncryptionKey = "PLACEHOLDER_LEGACY_STATIC_KEY_32"u8.ToArray();

        internal static AdminSettings LoadSettings(AdminOptions options)
        {
            // Logs to standard output; AdminListHandler calls the other overload with
            // Console.Error instead.
            return LoadSettings(options.AppSettings, Console.Out);
        }

        internal static AdminSettings LoadSettings(string? appSettingsPath, TextWriter log)
        {
            var adminSettings = AdminSettings.Load(appSettingsPath);

            // A null AppSettingsPath means AdminSettings.Load found no file, so the message tells
            // the user where connection and key settings came from.
            log.WriteLine(
                adminSettings.AppSettingsPath == null
                    ? "No appsettings.json was found; using the shipped defaults."
                    : $"Using settings from {adminSettings.AppSettingsPath}.");

            return adminSettings;
        }

        internal static PSUDataContext CreateDatabaseContext(AdminOptions options, AdminSettings settings)
        {
            return CreateDatabaseContext(options.ConnectionString, options.DatabaseType, settings);
        }

        internal static PSUDataContext CreateDatabaseContext(string? connectionStringOption, string? databaseTypeOption, AdminSettings settings)
        {
            (var connectionString, var databaseType) = ResolveDatabase(connectionStringOption, databaseTypeOption, settings);

            // The type is trimmed and lower-cased first, so " PostgreSQL " selects the PostgreSQL
            // provider; any other value, such as "mysql", throws rather than falling back.
            switch (databaseType.Trim().ToLowerInvariant())
            {
                case "sql":
                    return PowerShellUniversal.SQL.PsuDbContext.Create(connectionString, null, 200, false);
                case "postgresql":
                    return PowerShellUniversal.PostgreSQL.PsuDbContext.Create(connectionString, null);
                case "sqlite":
                    return new PowerShellUniversal.SQLite.PsuDbContext(connectionString, null);
                default:
                    throw new ArgumentException("Database type not supported. Supported types are SQL, PostgreSQL, and SQLite.", nameof(databaseTypeOption));
            }
        }

        /// <summary>
        /// Option values win only when non-blank, so a whitespace-only --connection-string still
        /// falls back to settings. A blank type option falls back to the settings type, then to
        /// "sqlite": null option and null setting give "sqlite", while a blank option with setting
        /// "SQL" gives "SQL".
        /// </summary>
        internal static (string ConnectionString, string DatabaseType) ResolveDatabase(string? connectionStringOption, string? databaseTypeOption, AdminSettings settings)
        {
            var connectionString = string.IsNullOrWhiteSpace(connectionStringOption)
                ? settings.ConnectionString
                : connectionStringOption;

            // Throws when neither the option nor settings supplies a non-blank connection string.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("Connection string is required. Pass --connection-string or --appsettings.", nameof(connectionStringOption));
            }

            return (connectionString, string.IsNullOrWhiteSpace(databaseTypeOption) ? settings.DatabaseType ?? "sqlite" : databaseTypeOption);
        }

        /// <summary>
        /// Takes the first available source: key file, then raw key string, then password-derived
        /// key, then the key from server settings, and last the built-in key, so a key file wins
        /// even when other options are also given. isStaticKey is true only when the returned bytes
        /// equal the built-in key.
        /// </summary>
        internal static byte[] ResolveEncryptionKey(string? keyFile, string? encryptionKey, string? password, int keySize, AdminSettings settings, TextWriter log, out bool isStaticKey)
        {
            isStaticKey = false;

            if (keyFile != null)
            {
                return DatabaseEncryptionKeyFile.Read(keyFile);
            }

            if (encryptionKey != null)
            {
                // The string's UTF-8 bytes are used as-is, so their length must be one AES accepts
                // when EncryptString assigns the key, e.g. 32 ASCII characters for a 256-bit key.
                return Encoding.UTF8.GetBytes(encryptionKey);
            }

            if (password != null)
            {
                // keySize is passed as a byte count, so 32 yields a 32-byte key.
                return AdminResetHandler.CreateKey(password, keySize);
            }

            if (settings.TryGetEncryptionKey(out var key, out var source))
            {
                log.WriteLine($"Using {source} from the server configuration.");
                // A configured key may still equal the built-in bytes, so the flag is computed by
                // comparison rather than assumed false.
                isStaticKey = key.AsSpan().SequenceEqual(StaticEncryptionKey);
                return key;
            }

            log.WriteLine("No database encryption key is configured; using the legacy static key.");
            isStaticKey = true;
            // Returns a copy so callers cannot alter the shared static array.
            return StaticEncryptionKey.ToArray();
        }

        /// <summary>
        /// Blank or whitespace names fall back to "admin"; others are trimmed, so " ops " becomes
        /// "ops".
        /// </summary>
        internal static string GetUserName(AdminOptions options)
        {
            if (!string.IsNullOrWhiteSpace(options.UserName))
            {
                return options.UserName.Trim();
            }

            return DefaultAdminUserName;
        }

        internal static string GetSecretVariableName(string userName)
        {
            // Links an identity to its password secret, e.g. "admin" gives "PSUIdentity_admin".
            return $"PSUIdentity_{userName}";
        }

        /// <summary>
        /// RoleName holds comma-separated roles; "Reader, administrator" counts because entries are
        /// trimmed and compared ignoring case, while null or "" returns false.
        /// </summary>
        internal static bool IsAdministrator(Identity identity)
        {
            var roleNames = identity.RoleName;

            if (roleNames == null)
            {
                return false;
            }

            return roleNames
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(role => role.Equals(AdministratorRoleName, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class AdminResetHandler : ICommandOptionsHandler<AdminOptions>
    {
        private const string DefaultPassword = "admin";

        /// <summary>
        /// Returns 0 after saving; an existing user without the Administrator role throws before
        /// anything is saved.
        /// </summary>
        public async System.Threading.Tasks.Task<int> HandleAsync(AdminOptions options, System.Threading.CancellationToken cancellationToken)
        {
            var userName = AdminCommandUtilities.GetUserName(options);
            var secretVariableName = AdminCommandUtilities.GetSecretVariableName(userName);
            // A missing user password resets to "admin"; the hash, not the password, is what gets
            // serialized and encrypted.
            var hashedPassword = HashPassword(options.UserPassword ?? DefaultPassword);
            var newPassword = options.UserPassword == null ? "setting it to 'admin'" : "setting it to the given password";
            var serializedPassword = ToCliXml(hashedPassword);

            var settings = AdminCommandUtilities.LoadSettings(options);

            await using var database = AdminCommandUtilities.CreateDatabaseContext(options, settings);

            // Identities are loaded and matched in memory so EqualsIgnoreCase applies, e.g. a
            // request for "Admin" finds a stored "admin".
            var user = (await database.Identity.ToListAsync(cancellationToken))
                .FirstOrDefault(m => m.Name.EqualsIgnoreCase(userName));

            if (user == null)
            {
                Console.WriteLine($"Creating admin user account '{userName}'.");

                user = new Identity
                {
                    Name = userName,
                    RoleName = "Administrator",
                    LocalAccount = true,
                    CredentialVault = "Database",
                    PasswordLastSet = DateTime.UtcNow,
                };

                // AddAsync only tracks the new identity; nothing is written until the single
                // SaveChangesAsync at the end, so identity and secret are saved together.
                await database.Identity.AddAsync(user, cancellationToken);
            }
            else
            {
                if (!AdminCommandUtilities.IsAdministrator(user))
                {
                    throw new InvalidOperationException($"User '{userName}' is not an administrator.");
                }

                user.PasswordLastSet = DateTime.UtcNow;
                // The secret name is rebuilt from the stored spelling, so a request for "ADMIN"
                // looks up "PSUIdentity_admin".
                secretVariableName = AdminCommandUtilities.GetSecretVariableName(user.Name);
            }

            // Matched by exact name; when absent a new Database-vault secret is added, otherwise
            // its value is replaced.
            var secret = await database.SecretVariables.FirstOrDefaultAsync(m => m.Name == secretVariableName, cancellationToken);

            if (secret == null)
            {
                Console.WriteLine($"Creating admin password for '{userName}' and {newPassword}.");

                secret = new SecretVariable
                {
                    Name = secretVariableName,
                    Value = EncryptString(serializedPassword, options, settings),
                    Vault = "Database"
                };

                await database.SecretVariables.AddAsync(secret, cancellationToken);
            }
            else
            {
                Console.WriteLine($"Updating admin password for '{userName}' and {newPassword}.");

                secret.Value = EncryptString(serializedPassword, options, settings);
                database.SecretVariables.Update(secret);
            }

            await database.SaveChangesAsync(cancellationToken);
            return 0;
        }

        /// <summary>
        /// The value is inserted without XML escaping; a Base64 hash holds only letters, digits,
        /// '+', '/' and '=', none of which need escaping.
        /// </summary>
        private static string ToCliXml(string value)
        {
            return "<Objs Version=\"1.1.0.1\" xmlns=\"http://schemas.microsoft.com/powershell/2004/04\">\n" +
                   $"  <S>{value}</S>\n" +
                   "</Objs>";
        }

        /// <summary>
        /// Hashes the password's UTF-8 bytes with the V2 scheme and Base64-encodes the result for
        /// the XML text.
        /// </summary>
        private static string HashPassword(string password)
        {
            return Convert.ToBase64String(Managed.HashPassword(Encoding.UTF8.GetBytes(password), PasswordHashVersion.V2));
        }

        /// <summary>
        /// Resolves the key on every call, so its log line prints each time a value is encrypted;
        /// the ciphertext is returned as Base64.
        /// </summary>
        private static string EncryptString(string plainText, AdminOptions options, AdminSettings settings)
        {
            var key = AdminCommandUtilities.ResolveEncryptionKey(options.EncryptionKeyFile, options.EncryptionKey, options.Password, options.KeySize, settings, Console.Out, out _);
            var iv = new byte[16];
            byte[] result;

            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;

                using var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                using var ms = new MemoryStream();
                using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                {
                    using (var streamWriter = new StreamWriter(cs))
                    {
                        streamWriter.Write(plainText);
                    }

                    // Read only after the writer is disposed, which disposes the CryptoStream and
                    // flushes the final padded block into ms; reading earlier would miss that
                    // block.
                    result = ms.ToArray();
                }
            }

            return Convert.ToBase64String(result);
        }

        /// <summary>
        /// PBKDF2 over SHA-512 with a constant salt and iteration count, so the same password and
        /// size always give the same key.
        /// </summary>
        internal static byte[] CreateKey(string password, int keyBytes = 32)
        {
            using var derive = new Rfc2898DeriveBytes(password, Salt, 300, HashAlgorithmName.SHA512);

            return derive.GetBytes(keyBytes);
        }

        private static readonly byte[] Salt = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
    }

    public class AdminListHandler : ICommandOptionsHandler<AdminOptions>
    {
        public async System.Threading.Tasks.Task<int> HandleAsync(AdminOptions options, System.Threading.CancellationToken cancellationToken)
        {
            // Settings messages go to standard error so standard output carries only the names.
            var settings = AdminCommandUtilities.LoadSettings(options.AppSettings, Console.Error);

            await using var database = AdminCommandUtilities.CreateDatabaseContext(options, settings);
            // Null roles and names are excluded in the query; the role test runs in memory because
            // IsAdministrator splits the string.
            var administrators = await database.Identity
                .AsNoTracking()
                .Where(identity => identity.RoleName != null && identity.Name != null)
                .ToListAsync(cancellationToken);

            // Names are deduplicated and sorted ignoring case, so "Admin" and "admin" print once,
            // in whichever spelling appears first.
            foreach (var name in administrators
                .Where(AdminCommandUtilities.IsAdministrator)
                .Select(identity => identity.Name!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(identityName => identityName, StringComparer.OrdinalIgnoreCase))
            {
                Console.WriteLine(name);
            }

            return 0;
        }
    }
}
