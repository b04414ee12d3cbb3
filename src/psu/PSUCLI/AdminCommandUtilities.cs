using System;
using System.CommandLine;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Secrets;

namespace PSUCLI;

internal static class AdminCommandUtilities
{
    private const string AdministratorRoleName = "Administrator";
    private const string DefaultAdminUserName = "admin";

    /// <summary>
    /// The legacy static database encryption key, used when no key is supplied or configured.
    /// </summary>
    private static readonly byte[] StaticEncryptionKey = "REPLACE_WITH_32_BYTE_STATIC_KEY!"u8.ToArray();

    internal static AdminSettings LoadSettings(AdminOptions options)
    {
        // The reset command logs to standard output. The list command passes standard error
        // instead.
        return LoadSettings(options.AppSettings, Console.Out);
    }

    internal static AdminSettings LoadSettings(string? appSettingsPath, TextWriter log)
    {
        var settings = AdminSettings.Load(appSettingsPath);

        log.WriteLine(settings.AppSettingsPath == null
            ? "No appsettings.json was found; using the shipped defaults."
            : $"Using settings from {settings.AppSettingsPath}.");

        return settings;
    }

    internal static PSUDataContext CreateDatabaseContext(AdminOptions options, AdminSettings settings)
    {
        return CreateDatabaseContext(options.ConnectionString, options.DatabaseType, settings);
    }

    internal static PSUDataContext CreateDatabaseContext(string? connectionStringOption, string? databaseTypeOption, AdminSettings settings)
    {
        var (connectionString, type) = ResolveDatabase(connectionStringOption, databaseTypeOption, settings);

        PSUDataContext context;

        // Matching trims and ignores case, so " SQLite " and "sqlite" both select SQLite.
        switch (type.Trim().ToLowerInvariant())
        {
            case "sql":
                context = PowerShellUniversal.SQL.PsuDbContext.Create(connectionString);
                break;
            case "postgresql":
                context = PowerShellUniversal.PostgreSQL.PsuDbContext.Create(connectionString);
                break;
            case "sqlite":
                context = new PowerShellUniversal.SQLite.PsuDbContext(connectionString);
                break;
            default:
                throw new CommandException("Database type not supported. Supported types are SQL, PostgreSQL, and SQLite.");
        }

        return context;
    }

    /// <summary>
    /// The connection string and database type to open, from --connection-string and
    /// --database-type, or from the server configuration.
    ///
    /// Each present explicit value applies on its own. With no explicit type, the aspect falls
    /// back to the server configuration and then to SQLite; with no explicit connection string,
    /// to the server configuration.
    /// </summary>
    internal static (string ConnectionString, string DatabaseType) ResolveDatabase(string? connectionStringOption, string? databaseTypeOption, AdminSettings settings)
    {
        // A blank option falls back to the configuration. Because ConnectionString is read only
        // then, a usable --connection-string bypasses its secret-reference check.
        var connectionString = string.IsNullOrWhiteSpace(connectionStringOption) ? settings.ConnectionString : connectionStringOption;

        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new CommandException("Connection string is required. Pass --connection-string or --appsettings.");
        }

        // Without an option or a database plugin, SQLite is assumed.
        var databaseType = !string.IsNullOrWhiteSpace(databaseTypeOption)
            ? databaseTypeOption
            : settings.DatabaseType ?? "sqlite";

        // The server opens a relative SQLite file in the folder it runs in, its own folder where its
        // appsettings.json lies. psu runs elsewhere, so a relative file from the settings resolves
        // against the settings file's folder, not psu's current folder.
        if (string.IsNullOrWhiteSpace(connectionStringOption) && settings.AppSettingsPath != null && databaseType.Trim().Equals("sqlite", StringComparison.OrdinalIgnoreCase)
            && PowerShellUniversal.SQLite.SeedDatabase.TryGetFilePath(connectionString, out _))
        {
            var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(connectionString);
            builder.DataSource = Path.GetFullPath(builder.DataSource, Path.GetDirectoryName(settings.AppSettingsPath)!);
            connectionString = builder.ConnectionString;
        }

        return (connectionString, databaseType);
    }

    /// <summary>
    /// The key used to encrypt secrets, from the options or else from the server configuration.
    ///
    /// Without this, the database encryption key set with psud --encryption-key-file or
    /// configured in the server's appsettings.json is not used, and every secret written by
    /// psu is encrypted with a key the server cannot recover.
    /// </summary>
    /// <param name="isStaticKey">True when the key is the built-in static key, not a configured one.</param>
    internal static byte[] ResolveEncryptionKey(string? keyFile, string? encryptionKey, string? password, int keySize, AdminSettings settings, TextWriter log, out bool isStaticKey)
    {
        try
        {
            return ResolveEncryptionKeyCore(keyFile, encryptionKey, password, keySize, settings, log, out isStaticKey);
        }
        catch (FormatException)
        {
            // A FormatException escaping this method would otherwise be reported as a crash
            // rather than as a key that cannot be base64-decoded.
            throw new CommandException("The encryption key is not valid Base64.");
        }
    }

    private static byte[] ResolveEncryptionKeyCore(string? keyFile, string? encryptionKey, string? password, int keySize, AdminSettings settings, TextWriter log, out bool isStaticKey)
    {
        // Options take precedence over the configuration, and presence decides, not content. An
        // empty --encryption-key-file still wins and is then rejected by ReadKeyFile.
        isStaticKey = false;

        if (keyFile != null)
        {
            return ReadKeyFile(keyFile, "--encryption-key-file");
        }

        if (encryptionKey != null)
        {
            // The key is the UTF-8 bytes of the option and is not Base64-decoded.
            return Encoding.UTF8.GetBytes(encryptionKey);
        }

        if (password != null)
        {
            return AdminResetHandler.CreateKey(password, keySize);
        }

        if (settings.TryGetEncryptionKey(out var key, out var source))
        {
            log.WriteLine($"Using {source} from the server configuration.");

            // A configured key equal to the static key is flagged just like the fallback.
            isStaticKey = key.AsSpan().SequenceEqual(StaticEncryptionKey);

            return key;
        }

        log.WriteLine("No database encryption key is configured; using the legacy static key.");

        isStaticKey = true;

        // A copy is returned so that callers cannot alter the shared array.
        return StaticEncryptionKey.ToArray();
    }

    /// <summary>
    /// The raw bytes of an encryption key file, read the way PowerShell Universal reads it.
    /// </summary>
    /// <param name="keyFile">The path to the file.</param>
    /// <param name="origin">Names the setting or option the path came from, for error reporting.</param>
    internal static byte[] ReadKeyFile(string keyFile, string origin)
    {
        if (string.IsNullOrWhiteSpace(keyFile))
        {
            throw new CommandException($"{origin} is empty. Set it to the path of the encryption key file.");
        }

        // The path is resolved outside the try block so that every error message can name it.
        var path = DatabaseEncryptionKeyFile.GetPath(keyFile);

        try
        {
            var key = DatabaseEncryptionKeyFile.Read(keyFile);

            // An empty file would otherwise yield a zero-length key, which AES rejects later with
            // a less useful error.
            if (key.Length == 0)
            {
                throw new CommandException($"The encryption key file {path} is empty. Check {origin}, or restore the file from your backup.");
            }

            return key;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
            // this clause must stay ahead of the IOException clause.
            throw new CommandException($"The encryption key file {path} does not exist. Check {origin}, or restore the file from your backup.");
        }
        catch (UnauthorizedAccessException) when (Directory.Exists(path))
        {
            // Opening a folder as a file fails with the same error as an ACL does, so
            // disambiguate by looking at what is actually there.
            throw new CommandException($"{path} is a folder, not an encryption key file. Check {origin}.");
        }
        catch (UnauthorizedAccessException exception)
        {
            // This is reached only when the path is not a folder, because the filtered clause
            // above handles that case first.
            throw new CommandException($"{exception.Message} The encryption key file is readable only by SYSTEM, Administrators and the service account. Run psu from an elevated prompt.");
        }
        catch (IOException exception)
        {
            throw new CommandException($"The encryption key file {path} could not be read: {exception.Message}");
        }
        catch (FormatException)
        {
            throw new CommandException($"The encryption key file {path} does not contain valid Base64. Check {origin}.");
        }
    }

    internal static string GetUserName(AdminOptions options)
    {
        // The name is trimmed, so " bob " becomes "bob". A blank name means the default "admin".
        return !string.IsNullOrWhiteSpace(options.UserName) ? options.UserName.Trim() : DefaultAdminUserName;
    }

    /// <summary>
    /// The name of the secret variable that holds the given user's password.
    /// </summary>
    internal static string GetSecretVariableName(string userName)
    {
        // The name is kept as given, including case. For example, "admin" gives
        // "PSUIdentity_admin".
        return $"PSUIdentity_{userName}";
    }

    internal static bool IsAdministrator(Identity identity)
    {
        if (identity.RoleName == null)
        {
            return false;
        }

        // The role is a comma-separated list. "Operator, administrator" qualifies;
        // "Administrators" does not.
        return identity.RoleName.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(role => role.Equals(AdministratorRoleName, StringComparison.OrdinalIgnoreCase));
    }
}
