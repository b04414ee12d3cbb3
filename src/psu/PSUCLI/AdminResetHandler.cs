using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Daldevel.Cryptography;
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Secrets;

namespace PSUCLI;

/// <summary>
/// Provides secure password reset operations for PowerShell Universal.
/// </summary>
/// <remarks>
/// Every subcommand reads the configuration of the installed server, so a database
/// encryption key set with psud --encryption-key-file or appsettings.json is used automatically.
///
/// Only a key that was set neither way needs --encryption-key-file.
/// </remarks>
public class AdminResetHandler : ICommandOptionsHandler<AdminOptions>
{
    /// <summary>
    /// Default password for the admin user.
    /// </summary>
    private const string DefaultPassword = "admin";

    /// <summary>
    /// Returns 0 on success and reports failures by throwing. The context is disposed in the
    /// finally block even when opening it or the lookup throws.
    /// </summary>
    public async Task<int> HandleAsync(AdminOptions options, CancellationToken cancellationToken)
    {
        var userName = AdminCommandUtilities.GetUserName(options);
        var secretVariableName = AdminCommandUtilities.GetSecretVariableName(userName);
        // When no password is given, the default is hashed. The hash is wrapped as CLI XML once,
        // and that same value is encrypted into a new or an existing secret variable.
        var hashedPassword = HashPassword(options.UserPassword ?? DefaultPassword);

        var passwordState = options.UserPassword == null ? "setting it to 'admin'" : "setting it to the given password";
        var serializedPassword = ToCliXml(hashedPassword);

        // Load the server configuration, then reuse the same database and encryption key resolution
        // used by psud.
        var settings = AdminCommandUtilities.LoadSettings(options);

        PSUDataContext? context = null;
        try
        {
            context = AdminCommandUtilities.CreateDatabaseContext(options, settings);

            // Every identity row is loaded and the name is matched in memory, ignoring case. A
            // stored "Admin" is therefore the account for a requested "admin".
            var identity = (await context.Identity.ToListAsync(cancellationToken)).FirstOrDefault(m => m.Name.EqualsIgnoreCase(userName));

            if (identity == null)
            {
                Console.WriteLine($"Creating admin user account '{userName}'.");

                // A new account is a local Administrator whose password lives in the Database
                // vault, matching the vault of the secret variable created below.
                identity = new Identity
                {
                    Name = userName,
                    RoleName = "Administrator",
                    LocalAccount = true,
                    CredentialVault = "Database",
                    PasswordLastSet = DateTime.UtcNow
                };

                await context.Identity.AddAsync(identity, cancellationToken);
            }
            else
            {
                // The exception is thrown before SaveChanges, so a non-administrator's password is
                // never changed and nothing is written.
                if (!AdminCommandUtilities.IsAdministrator(identity))
                {
                    throw new InvalidOperationException($"User '{userName}' is not an administrator.");
                }

                identity.PasswordLastSet = DateTime.UtcNow;
            }

            secretVariableName = AdminCommandUtilities.GetSecretVariableName(identity.Name);
            var secretVariable = await context.SecretVariables.FirstOrDefaultAsync(m => m.Name == secretVariableName, cancellationToken);

            if (secretVariable == null)
            {
                Console.WriteLine($"Creating admin password for '{userName}' and {passwordState}.");

                secretVariable = new SecretVariable
                {
                    Name = secretVariableName,
                    Value = EncryptString(serializedPassword, options, settings),
                    Vault = "Database"
                };

                await context.SecretVariables.AddAsync(secretVariable, cancellationToken);
            }
            else
            {
                Console.WriteLine($"Updating admin password for '{userName}' and {passwordState}.");

                secretVariable.Value = EncryptString(serializedPassword, options, settings);

                context.SecretVariables.Update(secretVariable);
            }

            // The identity and its secret variable are saved in one SaveChanges call, which EF
            // Core runs in a single transaction by default.
            await context.SaveChangesAsync(cancellationToken);

            return 0;
        }
        finally
        {
            if (context != null)
            {
                await context.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Converts a value to CLI XML format for PowerShell serialization.
    /// </summary>
    /// <param name="value">Value to convert.</param>
    /// <returns>CLI XML formatted string.</returns>
    private static string ToCliXml(string value) =>
        "<Objs Version=\"1.1.0.1\" xmlns=\"http://schemas.microsoft.com/powershell/2004/04\">\n" +
        $"  <S>{value}</S>\n" +
        "</Objs>";

    /// <summary>
    /// Generates password hash.
    /// </summary>
    /// <param name="password">Plain text password</param>
    /// <returns>Base64 encoded password hash</returns>
    private static string HashPassword(string password)
    {
        var apiVersion = PasswordHashVersion.V2;

        // The password is UTF-8 encoded before hashing, so non-ASCII characters hash as their
        // UTF-8 bytes.
        var hash = Managed.HashPassword(Encoding.UTF8.GetBytes(password), apiVersion);

        // Base64 uses only A-Z, a-z, 0-9, '+', '/' and '=', so ToCliXml can embed the result
        // without XML escaping.
        return Convert.ToBase64String(hash);
    }

    private static readonly byte[] Salt = [0, 0, 0, 0, 0, 0, 0, 0];

    /// <summary>
    /// Encrypts a string using the database encryption key.
    /// </summary>
    /// <param name="plainText">Plain text to encrypt.</param>
    /// <param name="options">Command options</param>
    /// <param name="settings">Server configuration.</param>
    /// <returns>Base64 encoded encrypted string.</returns>
    private static string EncryptString(string plainText, AdminOptions options, AdminSettings settings)
    {
        var keyBytes = AdminCommandUtilities.ResolveEncryptionKey(options.EncryptionKeyFile, options.EncryptionKey, options.Password, options.KeySize, settings, Console.Out, out _);
        var iv = new byte[16];

        using var aes = Aes.Create();

        // AES accepts only 16-, 24- or 32-byte keys. Any other length resolved from options or
        // settings throws CryptographicException here.
        aes.Key = keyBytes;
        aes.IV = iv;

        var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

        using var memoryStream = new MemoryStream();

        // The writer and the crypto stream must be disposed before ToArray, because disposal
        // flushes the final padded block. StreamWriter writes UTF-8 without a BOM.
        using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
        using (var streamWriter = new StreamWriter(cryptoStream))
        {
            streamWriter.Write(plainText);
        }

        var encryptedBytes = memoryStream.ToArray();

        // With the default CBC mode and PKCS7 padding, the ciphertext length is the next multiple
        // of 16 bytes. For example, 100 bytes become 112, and 112 bytes become 128.
        return Convert.ToBase64String(encryptedBytes);
    }

    /// <summary>
    /// Creates a key used to encrypt the database.
    /// </summary>
    /// <param name="password">Password from which to derive the key.</param>
    /// <param name="keyBytes">Size of the key in bytes.</param>
    /// <returns>The key as a byte array.</returns>
    internal static byte[] CreateKey(string password, int keyBytes = 32)
    {
        // The same password and size always yield the same key. keyBytes counts bytes, so the
        // default 32 gives an AES-256 key.
        return Rfc2898DeriveBytes.Pbkdf2(password, Salt, 300, HashAlgorithmName.SHA512, keyBytes);
    }
}
