using System.CommandLine;
using System.Text;
using Microsoft.Win32;
using PowerShellUniversal.Secrets;

namespace PSUCLI;

/// <summary>
/// Resolves the installation that <c>psu admin</c> operates on.
/// </summary>
internal sealed class AdminSettings
{
	private const string AppSettingsFileName = "appsettings.json";
	private const string SecretReferencePrefix = "$secret:";
	private const string KeySizeSetting = "Secrets:Database:KeySize";
	private const int MaxConnectionStringExpansions = 2;

	private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

	private AdminSettings(
		Microsoft.Extensions.Configuration.IConfiguration configuration,
		string appSettingsPath)
	{
		_configuration = configuration;
		AppSettingsPath = appSettingsPath;
	}

	/// <summary>
	/// The full path to the appsettings.json file the installation uses.
	/// </summary>
	internal string AppSettingsPath { get; }

	/// <summary>
	/// The configured database connection string, with environment variables expanded.
	/// </summary>
	internal string? ConnectionString
	{
		get
		{
			// Checked before reading so a $secret: reference, even one hidden behind environment
			// variables, is rejected rather than handed to the database driver as a literal
			// connection string.
			if (ConnectionStringReferencesSecret)
				throw new CommandException("Data:ConnectionString references a secret that psu cannot resolve. Pass --connection-string instead.");

			var connectionString = _configuration["Data:ConnectionString"];
			return string.IsNullOrWhiteSpace(connectionString)
				? null
				: Environment.ExpandEnvironmentVariables(connectionString);
		}
	}

	/// <summary>
	/// Whether the configured connection string is a <c>$secret:</c> reference psu cannot resolve.
	/// </summary>
	internal bool ConnectionStringReferencesSecret
	{
		get
		{
			var connectionString = _configuration["Data:ConnectionString"];
			if (string.IsNullOrWhiteSpace(connectionString))
				return false;

			// Expands at most MaxConnectionStringExpansions (2) times, so a variable whose value
			// names another variable is followed one level deep; the final check covers the string
			// left after the last expansion.
			for (var i = 0; i < MaxConnectionStringExpansions; i++)
			{
				if (IsSecretReference(connectionString))
					return true;

				var expanded = Environment.ExpandEnvironmentVariables(connectionString);
				// No change means no further expansion can reveal a reference, so the loop stops
				// early.
				if (expanded == connectionString)
					return false;

				connectionString = expanded;
			}

			return IsSecretReference(connectionString);
		}
	}

	/// <summary>
	/// The database type of the selected installation, or <c>null</c> when it is not configured.
	/// </summary>
	internal string? DatabaseType
	{
		get
		{
			var plugins = _configuration.GetSection("Plugins").GetChildren()
				.Select(child => child.Value)
				.ToHashSet(StringComparer.OrdinalIgnoreCase);

			// Checked in this order, so when several database plugins are listed SQL wins over
			// SQLite, and SQLite over PostgreSQL. Plugin names match without regard to case.
			if (plugins.Contains("SQL")) return "sql";
			if (plugins.Contains("SQLite")) return "sqlite";
			if (plugins.Contains("PostgreSQL")) return "postgresql";

			return null;
		}
	}

	/// <summary>
	/// The configured encryption key file path, resolved through the key file helper.
	/// </summary>
	internal string? EncryptionKeyFilePath
	{
		get
		{
			var keyFile = GetValue("Secrets:Database:EncryptionKey_File");

			return keyFile is null
				? null
				: DatabaseEncryptionKeyFile.GetPath(keyFile);
		}
	}

	/// <summary>
	/// Whether the key is configured somewhere psu cannot rotate it to, such as Azure Key Vault
	/// or configuration. Those keys are left in place.
	/// </summary>
	internal bool HasKeyOutsideFile =>
		GetValue("Secrets:Database:EncryptionKey_File") is null
		&& (GetValue("Secrets:Database:EncryptionKey_B64") is not null
			|| GetValue("Secrets:Database:EncryptionKey_AKV") is not null);

	/// <summary>
	/// A key setting that holds a <c>$secret:</c> reference psu cannot resolve, when that setting
	/// is what supplied the key. Overwriting it with the new key would discard the reference and
	/// destroy the only copy, so the key is neither rotated nor replaced.
	/// </summary>
	internal string? RotatedKeySettingWithSecretReference
	{
		get
		{
			var setting = new[]
				{
					"Secrets:Database:EncryptionKey_File",
					"Secrets:Database:EncryptionKey_B64",
					"Secrets:Database:EncryptionKey_AKV"
				}
				.FirstOrDefault(name => !string.IsNullOrWhiteSpace(_configuration[name]));

			return setting is not null && IsSecretReference(_configuration[setting])
				? setting
				: null;
		}
	}

	/// <summary>
	/// Finds the installation's settings file, either the one specified or the one located
	/// through the <c>PowerShellUniversal</c> service registration, and loads its configuration.
	/// </summary>
	internal static AdminSettings Load(string? appSettingsPath)
	{
		var (path, appSettingsSpecified, arguments) = FindAppSettings(appSettingsPath);
		var baseDirectory = AppContext.BaseDirectory;
		// The shipped defaults live beside the tool's own binaries and are layered beneath the
		// selected settings file.
		var defaultFile = Path.Combine(baseDirectory, ShippedAppSettingsFileName());
		var configuration = ServerAppSettingsLocator.BuildConfiguration(defaultFile, path, appSettingsSpecified, arguments);

		return new AdminSettings(configuration, path);
	}

	/// <summary>
	/// Resolves the encryption key from the key file, the base64 key, Azure Key Vault, the plain
	/// key or the password, in that order.
	/// </summary>
	internal bool TryGetEncryptionKey(out byte[] key, out string source)
	{
		var keyFile = GetValue("Secrets:Database:EncryptionKey_File");
		if (keyFile is not null)
		{
			var path = DatabaseEncryptionKeyFile.GetPath(keyFile);
			key = DatabaseEncryptionKeyFile.Read(keyFile);
			source = $"the encryption key file {path}";
			return true;
		}

		var base64Key = GetValue("Secrets:Database:EncryptionKey_B64");
		if (base64Key is not null)
		{
			// Throws FormatException on a value that is not valid base64 rather than falling
			// through to later sources.
			key = Convert.FromBase64String(base64Key);
			source = "Secrets:Database:EncryptionKey_B64";
			return true;
		}

		var keyVaultSecret = GetValue("Secrets:Database:EncryptionKey_AKV");
		if (keyVaultSecret is not null)
		{
			key = DatabaseEncryptionKeyVault.Read(keyVaultSecret, null);
			source = "Secrets:Database:EncryptionKey_AKV";
			return true;
		}

		var plainKey = GetValue("Secrets:Database:EncryptionKey");
		if (plainKey is not null)
		{
			// The plain key is used as its UTF-8 bytes, so a 32-character ASCII value gives a
			// 32-byte key.
			key = Encoding.UTF8.GetBytes(plainKey);
			source = "Secrets:Database:EncryptionKey";
			return true;
		}

		// The password is the last resort and only used when no key, base64 key, vault secret or
		// plain key is set.
		var password = GetValue("Secrets:Database:Password");
		if (password is not null)
		{
			// A missing or unparsable KeySize falls back to 32; the parsed value is not
			// range-checked here.
			var keySize = int.TryParse(_configuration[KeySizeSetting], out var size)
				? size
				: 32;

			key = AdminResetHandler.CreateKey(password, keySize);
			source = "Secrets:Database:Password";
			return true;
		}

		key = Array.Empty<byte>();
		source = string.Empty;
		return false;
	}

	/// <summary>
	/// A configuration value with empty strings treated as unset.
	/// </summary>
	private string? GetValue(string name)
	{
		var value = _configuration[name];
		if (string.IsNullOrWhiteSpace(value))
			return null;

		// Any key setting that is a $secret: reference stops resolution with an error instead of
		// being skipped, so a later source is never silently used in its place.
		if (IsSecretReference(value))
			throw new CommandException($"{name} references a secret that psu cannot resolve. Pass --encryption-key-file or --encryption-key instead.");

		return value;
	}

	private static bool IsSecretReference(string? value) =>
		value is not null && value.StartsWith(SecretReferencePrefix, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Resolves the settings file path and, for a service installation, its launch arguments.
	/// </summary>
	private static (string Path, bool AppSettingsSpecified, IReadOnlyList<string>? Arguments) FindAppSettings(string? appSettingsPath)
	{
		if (!string.IsNullOrWhiteSpace(appSettingsPath))
		{
			// Surrounding whitespace and quotes are removed before expansion, so a quoted path
			// copied from a shell or service command line still resolves.
			var explicitPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(appSettingsPath.Trim().Trim('"')));
			if (!File.Exists(explicitPath))
				throw new FileNotFoundException("The appsettings.json file was not found.", explicitPath);

			return (explicitPath, true, null);
		}

		var imagePath = GetServiceImagePath();
		var serviceAppSettingsPath = ServerAppSettingsLocator.GetAppSettingsArgument(imagePath);

		var executableDirectory = ServerAppSettingsLocator.GetExecutableDirectory(imagePath);
		var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		var scope = ServerAppSettingsLocator.GetScope(
			AppContext.BaseDirectory,
			executableDirectory is null ? null : Environment.ExpandEnvironmentVariables(executableDirectory),
			localApplicationData);
		var userFile = Path.Combine(localApplicationData, "PowerShellUniversal", AppSettingsFileName);

		var (path, specified) = ServerAppSettingsLocator.Select(
			scope,
			serviceAppSettingsPath is null ? null : Environment.ExpandEnvironmentVariables(serviceAppSettingsPath),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PowerShellUniversal", AppSettingsFileName),
			userFile);

		// Service launch arguments are only applied when a Windows service exists, the
		// installation is not per-user, and the chosen file is not the user's own settings file;
		// otherwise they would describe a different installation.
		var loadServiceConfiguration = imagePath is not null
			&& scope != InstallationScope.User
			&& !string.Equals(path, userFile, StringComparison.OrdinalIgnoreCase);

		var arguments = loadServiceConfiguration
			? ServerAppSettingsLocator.GetArguments(imagePath)
			: (IReadOnlyList<string>?) null;

		return (path, specified, arguments);
	}

	/// <summary>
	/// The PowerShell Universal service image path, or <c>null</c> when no service is registered.
	/// </summary>
	private static string? GetServiceImagePath()
	{
		// The service registration only exists in the Windows registry; other platforms rely on
		// the default locations.
		if (!OperatingSystem.IsWindows())
			return null;

		using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PowerShellUniversal");
		return key?.GetValue("ImagePath") as string;
	}

	/// <summary>
	/// The platform-specific settings file the server shipped with.
	/// </summary>
	private static string ShippedAppSettingsFileName()
	{
		if (OperatingSystem.IsLinux()) return "appsettings.linux.json";
		if (OperatingSystem.IsMacOS()) return "appsettings.osx.json";
		return AppSettingsFileName;
	}
}
