using System;
using System.CommandLine;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using PowerShellUniversal.Secrets;

namespace PSUCLI;

/// <summary>
/// The configuration of the server the administration command acts on, read from
/// --appsettings or from the settings file of the installed server.
/// </summary>
internal sealed class AdminSettings
{
    private const string AppSettingsFileName = "appsettings.json";
    private const string SecretReferencePrefix = "$secret:";
    private const string KeySizeSetting = "Secrets:Database:KeySize";

    /// <summary>
    /// How often the environment variables in the connection string are expanded before
    /// the check gives up, so it terminates on a variable that never resolves.
    /// </summary>
    private const int MaxConnectionStringExpansions = 2;

    private readonly IConfiguration _configuration;

    internal AdminSettings(IConfiguration configuration, string? appSettingsPath, bool appSettingsWasPassedAsArgument, IReadOnlyList<string>? serverArguments)
    {
        _configuration = configuration;
        AppSettingsPath = appSettingsPath;
        AppSettingsWasPassedAsArgument = appSettingsWasPassedAsArgument;
        ServerArguments = serverArguments;
    }

    /// <summary>
    /// The server's configuration as read here (shipped defaults, the file, environment, arguments).
    /// </summary>
    internal IConfiguration Configuration => _configuration;

    internal string? AppSettingsPath { get; }

    /// <summary>
    /// True when the settings file was chosen explicitly, such as with --appsettings,
    /// rather than found by convention.
    /// </summary>
    internal bool AppSettingsWasPassedAsArgument { get; }

    /// <summary>
    /// The arguments of the registered server. Null when the file was chosen on the
    /// command line or the server's arguments do not apply.
    /// </summary>
    internal IReadOnlyList<string>? ServerArguments { get; }

    /// <summary>
    /// The connection string of the server, from --appsettings, the data folder, or
    /// appsettings.json.
    ///
    /// A reference to a secret cannot be resolved here, so it is rejected rather than
    /// returned as the raw reference.
    /// </summary>
    internal string? ConnectionString
    {
        get
        {
            if (ConnectionStringReferencesSecret)
            {
                throw new CommandException("Data:ConnectionString references a secret that psu cannot resolve. Pass --connection-string instead.");
            }

            var connectionString = _configuration["Data:ConnectionString"];

            // A blank value becomes null so that ResolveDatabase reports the connection string as
            // missing.
            return string.IsNullOrWhiteSpace(connectionString) ? null : Environment.ExpandEnvironmentVariables(connectionString);
        }
    }

    /// <summary>
    /// True when the connection string is, or points at through its variables, a secret
    /// reference.
    ///
    /// The reference may sit behind an environment variable, so it has to be expanded
    /// to see where it really points.
    /// </summary>
    internal bool ConnectionStringReferencesSecret
    {
        get
        {
            var connectionString = _configuration["Data:ConnectionString"];

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return false;
            }

            // A reference is checked before each expansion and once more after the last one. With
            // a limit of 2, "%A%" where A is "%B%" and B is "$secret:x" expands twice and is then
            // caught by the final check.
            for (var expansion = 0; expansion < MaxConnectionStringExpansions; expansion++)
            {
                if (IsSecretReference(connectionString))
                {
                    return true;
                }

                var expanded = Environment.ExpandEnvironmentVariables(connectionString);

                // ExpandEnvironmentVariables leaves unknown variables as they are. An unchanged
                // string therefore means nothing further can resolve.
                if (expanded == connectionString)
                {
                    return false;
                }

                connectionString = expanded;
            }

            return IsSecretReference(connectionString);
        }
    }

    /// <summary>
    /// The database type, from the database plugin. Null when no database plugin is
    /// present, so the caller can fall back to its own default.
    /// </summary>
    internal string? DatabaseType
    {
        get
        {
            // Set membership compares whole values, so "SQLite" does not match "SQL". When several
            // plugins are listed, SQL wins over SQLite, and SQLite wins over PostgreSQL.
            var databaseType = _configuration.GetSection("Plugins")
                .GetChildren()
                .Select(child => child.Value)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (databaseType.Contains("SQL"))
            {
                return "sql";
            }

            if (databaseType.Contains("SQLite"))
            {
                return "sqlite";
            }

            if (databaseType.Contains("PostgreSQL"))
            {
                return "postgresql";
            }

            return null;
        }
    }

    /// <summary>
    /// The path configured for the encryption key file, expanded the same way the server
    /// reads it.
    /// </summary>
    internal string? EncryptionKeyFilePath
    {
        get
        {
            var path = GetValue("Secrets:Database:EncryptionKey_File");

            return path == null ? null : DatabaseEncryptionKeyFile.GetPath(path);
        }
    }

    /// <summary>
    /// True when the server has a database encryption key configured in a setting other than
    /// the file path. File settings take precedence in the server, so this only matters when no
    /// path is configured at all.
    /// </summary>
    internal bool HasKeyOutsideFile =>
        GetValue("Secrets:Database:EncryptionKey_File") == null &&
        (GetValue("Secrets:Database:EncryptionKey_B64") != null || GetValue("Secrets:Database:EncryptionKey_AKV") != null);

    /// <summary>
    /// The name of the encryption key setting the server would use, when its value is a
    /// reference to a secret.
    ///
    /// Only the first setting with a value decides this; a reference further down the chain
    /// is never consulted.
    /// </summary>
    internal string? RotatedKeySettingWithSecretReference
    {
        get
        {
            // This order mirrors the first three sources of TryGetEncryptionKey. Raw values are
            // read instead of GetValue so that a reference is reported here rather than thrown.
            string[] settings = ["Secrets:Database:EncryptionKey_File", "Secrets:Database:EncryptionKey_B64", "Secrets:Database:EncryptionKey_AKV"];

            string? setting = settings.FirstOrDefault(name => !string.IsNullOrWhiteSpace(_configuration[name]));

            return setting == null || !IsSecretReference(_configuration[setting]) ? null : setting;
        }
    }

    internal static AdminSettings Load(string? appSettingsPath)
    {
        var (path, explicitlyChosen, serverArguments) = FindAppSettings(appSettingsPath);
        // The shipped defaults sit beside the executable and differ by platform.
        var shippedPath = Path.Combine(AppContext.BaseDirectory, ShippedAppSettingsFileName());

        IConfiguration configuration;

        try
        {
            configuration = ServerAppSettingsLocator.BuildConfiguration(shippedPath, path, explicitlyChosen, serverArguments);
        }
        catch (InvalidDataException exception)
        {
            // JSON's unescaped path is the one failure that has an obvious fix, so point at
            // it. The deepest inner exception is what names the offending file and position.
            Exception cause = exception;

            while (cause.InnerException != null)
            {
                cause = cause.InnerException;
            }

            var escaping = cause.Message.Contains("escapable", StringComparison.OrdinalIgnoreCase)
                ? " In JSON, each backslash in a path must be doubled, for example C:\\\\ProgramData."
                : string.Empty;

            throw new CommandException($"{exception.Message} {cause.Message}{escaping}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new CommandException($"The configuration could not be read: {exception.Message}");
        }

        return new AdminSettings(configuration, path, explicitlyChosen, serverArguments);
    }

    /// <summary>
    /// The encryption key configured for the server.
    ///
    /// Sources, in this order:
    /// the encryption key file, then the base64 key, then an Azure Key Vault secret, then the
    /// string key, then a key derived from the password.
    ///
    /// A secret reference cannot be resolved here, so it is rejected rather than being used
    /// as a literal.
    /// </summary>
    /// <param name="source">Describes where the key came from.</param>
    internal bool TryGetEncryptionKey(out byte[] key, out string source)
    {
        // GetValue throws on a secret reference. An earlier setting that holds a reference
        // therefore stops the chain even when a later setting holds a usable key.
        var keyFile = GetValue("Secrets:Database:EncryptionKey_File");

        if (keyFile != null)
        {
            var path = DatabaseEncryptionKeyFile.GetPath(keyFile);

            // The raw setting is passed in. The expanded path serves only the message.
            key = AdminCommandUtilities.ReadKeyFile(keyFile, "Secrets:Database:EncryptionKey_File");
            source = $"the encryption key file {path}";

            return true;
        }

        var keyB64 = GetValue("Secrets:Database:EncryptionKey_B64");

        if (keyB64 != null)
        {
            // A FormatException from malformed Base64 propagates to ResolveEncryptionKey, which
            // reports it as a CommandException.
            key = Convert.FromBase64String(keyB64);
            source = "Secrets:Database:EncryptionKey_B64";

            return true;
        }

        var keyVault = GetValue("Secrets:Database:EncryptionKey_AKV");

        if (keyVault != null)
        {
            key = ReadKeyVaultKey(keyVault);
            source = "Secrets:Database:EncryptionKey_AKV";

            return true;
        }

        var key64 = GetValue("Secrets:Database:EncryptionKey");

        if (key64 != null)
        {
            // The key is the UTF-8 bytes of the string, so a 32-character ASCII value gives a
            // 32-byte key.
            key = System.Text.Encoding.UTF8.GetBytes(key64);
            source = "Secrets:Database:EncryptionKey";

            return true;
        }

        var password = GetValue("Secrets:Database:Password");

        if (password != null)
        {
            // A missing or non-numeric size falls back to 32. The value is passed to CreateKey as
            // a byte count.
            var keySize = int.TryParse(_configuration[KeySizeSetting], out var bits) ? bits : 32;

            key = AdminResetHandler.CreateKey(password, keySize);
            source = "Secrets:Database:Password";

            return true;
        }

        // On false the key is empty and the source blank. Callers must check the return value
        // before using either.
        key = [];
        source = string.Empty;

        return false;
    }

    /// <summary>
    /// Reads the key from an Azure Key Vault secret.
    ///
    /// A malformed URI and a failure reported by the vault are both turned into a usable
    /// message here.
    /// </summary>
    private static byte[] ReadKeyVaultKey(string secretUri)
    {
        try
        {
            return DatabaseEncryptionKeyVault.Read(secretUri);
        }
        catch (Exception exception) when (exception is UriFormatException or ArgumentException)
        {
            throw new CommandException("Secrets:Database:EncryptionKey_AKV is not a valid Azure Key Vault secret URI. Set it to the URI of the secret, including its version, for example https://contoso.vault.azure.net/secrets/PsuDbKey/<version>.");
        }
        catch (InvalidOperationException exception) when (exception is not CommandException)
        {
            throw new CommandException(exception.Message);
        }
    }

    /// <summary>
    /// Reads a setting, treating an empty value as a value the server ignores.
    ///
    /// A setting still holding a secret reference cannot be resolved here. Rejecting it is the
    /// safer choice: treating it as a literal key would silently recover the wrong key.
    /// </summary>
    private string? GetValue(string name)
    {
        var value = _configuration[name];

        // A blank value counts as unset, so the next source in the chain is tried.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (IsSecretReference(value))
        {
            throw new CommandException($"{name} references a secret that psu cannot resolve. Pass --encryption-key-file or --encryption-key instead.");
        }

        return value;
    }

    /// <summary>
    /// The prefix must open the value and is matched ignoring case. "$SECRET:x" counts; "
    /// $secret:x" with a leading space does not.
    /// </summary>
    private static bool IsSecretReference(string? value) =>
        value != null && value.StartsWith(SecretReferencePrefix, StringComparison.OrdinalIgnoreCase);

    private static (string Path, bool ExplicitlyChosen, IReadOnlyList<string>? Arguments) FindAppSettings(string? appSettingsPath)
    {
        if (appSettingsPath != null)
        {
            // Surrounding spaces and quotes are stripped, so a pasted "C:\psu\appsettings.json"
            // works, while "" alone is rejected as empty.
            if (string.IsNullOrWhiteSpace(appSettingsPath.Trim().Trim('"')))
            {
                throw new CommandException("--appsettings is empty. Pass the path of appsettings.json, or omit the option to use the installed server's configuration.");
            }

            // A relative path resolves against the current directory after environment variables
            // expand.
            var explicitPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(appSettingsPath.Trim().Trim('"')));

            if (Directory.Exists(explicitPath))
            {
                throw new CommandException($"{explicitPath} is a folder. Pass the path of appsettings.json to --appsettings.");
            }

            if (!File.Exists(explicitPath))
            {
                throw new CommandException($"The appsettings.json file {explicitPath} was not found. Check --appsettings.");
            }

            // A file chosen on the command line never picks up the service's arguments.
            return (explicitPath, ExplicitlyChosen: true, Arguments: null);
        }

        var imagePath = GetServiceImagePath();
        var configurationPath = ServerAppSettingsLocator.GetAppSettingsArgument(imagePath);
        var servicePath = ServerAppSettingsLocator.GetExecutableDirectory(imagePath);

        // Select the settings file for the installation scope.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The service path is expanded before the scope is decided, because ImagePath may hold
        // environment variables.
        var scope = ServerAppSettingsLocator.GetScope(AppContext.BaseDirectory, servicePath == null ? null : Environment.ExpandEnvironmentVariables(servicePath), localAppData);
        var localAppSettingsFile = Path.Combine(localAppData, "PowerShellUniversal", AppSettingsFileName);

        var (path, explicitlyChosen) = ServerAppSettingsLocator.Select(
            scope,
            configurationPath == null ? null : Environment.ExpandEnvironmentVariables(configurationPath),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PowerShellUniversal", AppSettingsFileName),
            localAppSettingsFile);

        // The registered service's arguments apply unless the installation is per-user or the
        // per-user settings file was selected.
        var userInstall = imagePath != null && scope != InstallationScope.User && !string.Equals(path, localAppSettingsFile, StringComparison.OrdinalIgnoreCase);

        return (path, explicitlyChosen, userInstall ? ServerAppSettingsLocator.GetArguments(imagePath) : null);
    }

    /// <summary>
    /// The registered service's image path, or `null` where there is no service.
    /// </summary>
    private static string? GetServiceImagePath()
    {
        // The registry exists only on Windows. Elsewhere there are no service arguments, and the
        // file is chosen by scope alone.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // A missing service key or a non-string ImagePath yields null.
        using var subKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PowerShellUniversal");

        return subKey?.GetValue("ImagePath") as string;
    }

    /// <summary>
    /// The settings file shipped for the current platform.
    /// </summary>
    private static string ShippedAppSettingsFileName()
    {
        if (OperatingSystem.IsLinux())
        {
            return "appsettings.linux.json";
        }

        if (OperatingSystem.IsMacOS())
        {
            return "appsettings.osx.json";
        }

        // Windows, and any platform not matched above, uses appsettings.json.
        return AppSettingsFileName;
    }
}
