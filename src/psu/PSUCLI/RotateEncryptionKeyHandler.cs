/*
 * Rotates the database encryption key: it loads every non-empty secret, Git password, SSH private
 * key and prefixed cache entry, and decrypts each one with the current key. It changes nothing if
 * there is nothing to rotate, if a server process is found, if any value fails to decrypt, or if
 * the backup is not confirmed. It then writes a new random key file, either moving an already
 * referenced file aside or creating one and referencing it from appsettings. Next it re-encrypts
 * all values in one transaction saved in batches. Finally it reads them back through a fresh
 * context to check that each decrypts with the new key. The key must be on disk before any value
 * changes, so the order of these steps matters.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.CommandLine;
using System.ComponentModel;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Secrets;

namespace PSUCLI;

/// <summary>Re-encrypts protected database values with a new database encryption key.</summary>
public class RotateEncryptionKeyHandler : ICommandOptionsHandler<RotateEncryptionKeyOptions>
{
    /// <summary>The phrase a user must type to confirm a re-encryption run.</summary>
    public const string ConfirmationPhrase = "I CONFIRM";

    /// <summary>
    /// Marks a cache item value as encrypted; only the text after it is cipher text, and the prefix
    /// is put back when the value is rewritten.
    /// </summary>
    private const string EncryptedCachePrefix = "PSU_ENCRYPTED_CACHE:v1:";
    private const string KeyFileName = "encryption.key";
    /// <summary>
    /// Length of the generated key in bytes, which is a 256-bit AES key.
    /// </summary>
    private const int NewKeyBytes = 32;
    /// <summary>
    /// Number of values marked modified before each SaveChangesAsync call; 2500 values give saves
    /// after 1000, 2000 and 2500, all inside one transaction.
    /// </summary>
    private const int SaveBatchSize = 1000;

    private readonly TextReader _input;
    private readonly TextWriter _output;
    private readonly TextWriter _log;
    /// <summary>
    /// False when standard input is redirected; then only --confirm-backup can confirm a run.
    /// </summary>
    private readonly bool _interactive;
    /// <summary>
    /// Checked after the values are loaded and before any decryption or file change.
    /// </summary>
    private readonly Func<bool> _isServerRunning;
    /// <summary>
    /// When true, Progress rewrites one line with carriage returns; otherwise only the final count
    /// is written.
    /// </summary>
    private readonly bool _liveProgress;
    /// <summary>
    /// Optional factory used for both the main context and the separate verification context; when
    /// null, contexts are built from the connection options and settings.
    /// </summary>
    private readonly Func<PSUDataContext>? _createDatabase;

    /// <summary>
    /// The parameterless constructor, chosen by ActivatorUtilities, wires the handler to the
    /// console; interactivity and live progress follow whether input and error are redirected.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public RotateEncryptionKeyHandler()
        : this(
            Console.In,
            Console.Out,
            Console.Error,
            !Console.IsInputRedirected,
            IsServerRunning,
            !Console.IsErrorRedirected,
            createDatabase: default)
    {
    }

    public RotateEncryptionKeyHandler(
        TextReader input,
        TextWriter output,
        TextWriter log,
        bool interactive,
        Func<bool> isServerRunning,
        bool liveProgress = false,
        Func<PSUDataContext>? createDatabase = default)
    {
        // Every dependency except the context factory must be non-null.
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(isServerRunning);

        _input = input;
        _output = output;
        _log = log;
        _interactive = interactive;
        _isServerRunning = isServerRunning;
        _liveProgress = liveProgress;
        _createDatabase = createDatabase;
    }

    public async Task<int> HandleAsync(RotateEncryptionKeyOptions options, CancellationToken cancellationToken)
    {
        // Settings supply the current key configuration, the appsettings path and any referenced
        // key file path used below.
        var settings = AdminCommandUtilities.LoadSettings(options.AppSettings, _log);
        var database = _createDatabase?.Invoke()
            ?? AdminCommandUtilities.CreateDatabaseContext(options.ConnectionString, options.DatabaseType, settings);

        // The finally disposes the context on every return and exception path, including the
        // rethrow after a failed save.
        try
        {
            // SaveAsync later changes these same entity objects through the stored setters and
            // saves them through this context.
            var values = await LoadEncryptedValuesAsync(
                database,
                "Reading database values",
                cancellationToken).ConfigureAwait(false);

            // With no non-empty protected value, the run succeeds without checking the server or
            // writing a key.
            if (values.Count == 0)
            {
                _log.WriteLine("Reading database values: nothing is encrypted, there is nothing to rotate.");
                return 0;
            }

            // The running check comes after loading, so a database with nothing encrypted never
            // reports it, and before any decryption or file change.
            if (_isServerRunning())
            {
                _log.WriteLine("PowerShell Universal is running. Stop it before rotating the key.");
                _log.WriteLine("A service created before this command reads Secrets:Database:EncryptionKey_File at startup and fails without it.");
                return 1;
            }

            // Every value must decrypt with the current key before anything is written; one
            // failure aborts the whole run with nothing changed.
            var currentKey = PasswordHasherAES.GetEncryptionKey(settings.Configuration);
            // Plain texts stay in the same order as values, so index i pairs them during
            // SaveAsync.
            var plainTexts = new List<string>(values.Count);
            foreach (var value in values)
            {
                if (!TryDecrypt(value, currentKey, out var plainText))
                {
                    _log.WriteLine($"{value.Description} is encrypted, but not with a key this command can read.");
                    _log.WriteLine("No values were re-encrypted, so the database still works with its current key.");
                    return 1;
                }

                plainTexts.Add(plainText);
            }

            // GetTargetKeyFile logs its own reason when it returns null.
            var target = GetTargetKeyFile(settings);
            if (target is null)
            {
                return 1;
            }

            // A key file already referenced by settings is moved aside to a local-time suffixed
            // backup, for example key.bin becomes key.bin.yyyyMMdd-HHmmss.bak; a new file
            // referenced through appsettings needs no backup, and null marks that case from here
            // on.
            string? previousKeyFile = target.UpdateAppSettings
                ? null
                : $"{target.KeyFile}.{DateTimeOffset.Now:yyyyMMdd-HHmmss}.bak";

            if (!Confirm(options, values, previousKeyFile))
            {
                return 1;
            }

            var newKey = RandomNumberGenerator.GetBytes(NewKeyBytes);

            _output.Write($"Writing the new database encryption key to {target.KeyFile} ... ");
            try
            {
                // Moving first frees the path, since WriteKeyFile opens with CreateNew and fails
                // if a file is already there.
                if (previousKeyFile is not null)
                {
                    File.Move(target.KeyFile, previousKeyFile);
                }

                WriteKeyFile(target.KeyFile, newKey, IsPerUser(target.KeyFile), _log);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Puts the old key back only when it was moved and no new file took its place;
                // WriteKeyFile deletes a partly written file itself, so after a failed write the
                // move is undone.
                if (previousKeyFile is not null && File.Exists(previousKeyFile) && !File.Exists(target.KeyFile))
                {
                    File.Move(previousKeyFile, target.KeyFile);
                }

                _output.WriteLine("failed.");
                _log.WriteLine("Database values were not re-encrypted.");
                _log.WriteLine($"{target.KeyFile} could not be written: {e.Message}");
                return 1;
            }

            // For a newly created file, appsettings is updated and then reloaded to check that the
            // configuration resolves to this exact path.
            if (target.UpdateAppSettings && settings.AppSettingsPath is not null)
            {
                try
                {
                    SetKeyFileSetting(settings.AppSettingsPath, target.KeyFile);
                    EnsureServerUsesKeyFile(options.AppSettings, target.KeyFile);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException)
                {
                    // The new key file is removed; no values have been re-encrypted yet.
                    File.Delete(target.KeyFile);
                    _output.WriteLine("failed.");
                    _log.WriteLine("Database values were not re-encrypted.");
                    _log.WriteLine($"{settings.AppSettingsPath} could not be updated: {e.Message}");
                    return 1;
                }
            }

            _output.WriteLine("done.");

            _output.Write("The new key is written. Re-encrypting ... ");
            // Set inside SaveAsync just before CommitAsync, so failures with an unknown commit
            // outcome can be told apart from failures while batches are saved.
            var commitStarted = false;

            try
            {
                // Exception filters read commitStarted when the exception is thrown, so a failure
                // during CommitAsync reaches the first handler and returns 1, while any earlier
                // failure, including cancellation, reaches the second, which rethrows.
                await SaveAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (commitStarted)
            {
                _output.WriteLine("failed.");
                _log.WriteLine($"The database transaction did not complete ({e.GetType().Name}: {e.Message}).");
                _log.WriteLine($"This command cannot tell whether it committed first, so the database may already use {target.KeyFile}.");
                _log.WriteLine("Check the server log for the reason.");
                return 1;
            }
            catch
            {
                _output.WriteLine("failed.");
                // The advice depends on whether a previous key file was moved aside; in both cases
                // the stored values still use the old key.
                _log.WriteLine(previousKeyFile is null
                    ? $"No values were re-encrypted. Delete {target.KeyFile}; the database still uses its current key."
                    : $"No values were re-encrypted. Replace {target.KeyFile} with {previousKeyFile}; the database still uses its current key.");
                throw;
            }

            _output.WriteLine("done.");

            // Verification uses a new context, so values are read from the database rather than
            // from this context's tracked entities.
            if (!await VerifyAsync(options, settings, newKey, cancellationToken).ConfigureAwait(false))
            {
                _log.WriteLine("The values were saved, but not all of them can be read back with the new key. Restore the database backup and the previous key.");
                return 1;
            }

            _output.WriteLine();
            _log.WriteLine($"Re-encrypted {values.Count} database values.");
            _log.WriteLine(previousKeyFile is null
                ? $"The new key is {target.KeyFile}."
                : $"The new key is {target.KeyFile}. The previous key is preserved in {previousKeyFile}.");

            if (target.UpdateAppSettings && settings.AppSettingsPath is not null)
            {
                _log.WriteLine($"The server is configured to use it through Secrets:Database:EncryptionKey_File in {settings.AppSettingsPath}.");
            }

            _log.WriteLine("Start each PowerShell Universal Server node again with the updated key setting.");
            return 0;

            // All batches share one transaction; on any exception before the commit, disposing it
            // without a commit discards the batches already sent.
            async Task SaveAsync()
            {
                await using var transaction = await database.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
                var saving = new Progress(_log, _liveProgress, "Re-encrypting and saving the values in one transaction", values.Count);

                for (var start = 0; start < values.Count; start += SaveBatchSize)
                {
                    var end = Math.Min(start + SaveBatchSize, values.Count);
                    for (var i = start; i < end; i++)
                    {
                        // Encrypts with the new key and writes through the setter, which re-adds
                        // the prefix for cache entries; forcing IsModified puts the column in the
                        // update.
                        values[i].SetCipherText(DatabaseEncryption.Encrypt(plainTexts[i], newKey));
                        database.Entry(values[i].Entity).Property(values[i].Property).IsModified = true;
                    }

                    // Each batch is sent inside the open transaction, and progress is reported as
                    // the count saved so far, such as 1000 and then 2000.
                    await database.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                    saving.Report(end);
                }

                commitStarted = true;
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                saving.Complete();
            }
        }
        finally
        {
            await database.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Prints a count per kind and the backup advice, then accepts --confirm-backup or, when
    /// interactive, the exact case-sensitive phrase after trimming; any other reply, end of input,
    /// or redirected input without the option returns false.
    /// </summary>
    private bool Confirm(RotateEncryptionKeyOptions options, IReadOnlyList<EncryptedValue> values, string? previousKeyFile)
    {
        _log.WriteLine($"This re-encrypts {values.Count} values with a new database encryption key:");
        foreach (var group in values.GroupBy(static value => value.Kind))
        {
            _log.WriteLine($"  {group.Key}: {group.Count()}");
        }

        _log.WriteLine("Before you continue:");
        _log.WriteLine("  - Back up the database. If the rotation fails or is interrupted, the backup is the only way back.");
        _log.WriteLine(previousKeyFile is null
            ? "  - The current key is the legacy static key; keep your database backup until you no longer need it."
            : $"  - Keep the current key until no backup that needs it remains. psu saves it as {previousKeyFile}.");
        _log.WriteLine("  - Every node that shares this database needs the new key before it starts again.");

        if (options.ConfirmBackup)
        {
            return true;
        }

        if (!_interactive)
        {
            _log.WriteLine("Input is redirected. Pass --confirm-backup to confirm that the database is backed up.");
            return false;
        }

        _log.Write($"Type {ConfirmationPhrase} to confirm that the database is backed up and continue: ");
        // ReadLine returns null at end of input, which never equals the phrase and so declines.
        return string.Equals(_input.ReadLine()?.Trim(), ConfirmationPhrase, StringComparison.Ordinal);
    }

    /// <summary>
    /// Chooses the key file to write: a path already configured in settings is reused and
    /// appsettings is left alone; otherwise encryption.key beside appsettings is created and
    /// referenced, but only if no file exists there. Null means there is no usable target, and the
    /// reason has been logged.
    /// </summary>
    private TargetKeyFile? GetTargetKeyFile(AdminSettings settings)
    {
        if (settings.EncryptionKeyFilePath is { } referenced)
        {
            return new(Path.GetFullPath(referenced), UpdateAppSettings: false);
        }

        if (settings.AppSettingsPath is null)
        {
            _log.WriteLine("No appsettings.json was found to reference the new key file. Pass --appsettings.");
            return default;
        }

        // The directory is taken from the appsettings path, and the new key file is placed in it.
        var keyFile = Path.Combine(Path.GetDirectoryName(settings.AppSettingsPath)!, KeyFileName);
        if (File.Exists(keyFile))
        {
            _log.WriteLine($"{keyFile} already exists but is not referenced by {settings.AppSettingsPath}. Move it, or reference it with Secrets:Database:EncryptionKey_File.");
            return default;
        }

        return new(keyFile, UpdateAppSettings: true);
    }

    /// <summary>
    /// Reloads settings after appsettings was rewritten and throws if a key is supplied outside a
    /// file, or if the configured path, made absolute, differs from the one just written when
    /// compared ignoring case; the caller treats this exception as a failed update.
    /// </summary>
    private static void EnsureServerUsesKeyFile(string? appSettingsOption, string keyFile)
    {
        var settings = AdminCommandUtilities.LoadSettings(appSettingsOption, TextWriter.Null);

        if (settings.HasKeyOutsideFile
            || !string.Equals(settings.EncryptionKeyFilePath is { } configured ? Path.GetFullPath(configured) : null, keyFile, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Another setting, such as an environment variable, overrides Secrets:Database:EncryptionKey_File.");
        }
    }

    /// <summary>
    /// Counts first so the list capacity and progress total are known, then streams each query and
    /// wraps each row with its cipher text, a setter that writes back to the entity, and the entity
    /// and property name used to mark it modified. Only secrets are flagged IsCliXml, so their
    /// decrypted text must also be CliXml.
    /// </summary>
    private async Task<List<EncryptedValue>> LoadEncryptedValuesAsync(
        PSUDataContext database,
        string label,
        CancellationToken cancellationToken)
    {
        var secrets = database.SecretVariables.Where(static secret => secret.Value != null && secret.Value != "");
        var gitSettings = database.GitSettings.Where(static git => git.Password != null && git.Password != "");
        var sshKeys = database.SshKeys.Where(static sshKey => sshKey.PrivateKey != null && sshKey.PrivateKey != "");
        // The database-side StartsWith uses the provider's comparison, so the ordinal check
        // further down may drop rows that were counted here.
        var cacheItems = database.Dataitems.Where(static item => item.Value != null && item.Value.StartsWith(EncryptedCachePrefix));

        var total = await secrets.CountAsync(cancellationToken).ConfigureAwait(false)
            + await gitSettings.CountAsync(cancellationToken).ConfigureAwait(false)
            + await sshKeys.CountAsync(cancellationToken).ConfigureAwait(false)
            + await cacheItems.CountAsync(cancellationToken).ConfigureAwait(false);

        var values = new List<EncryptedValue>(total);
        var reading = new Progress(_log, _liveProgress, label, total);

        await foreach (var secret in secrets.AsAsyncEnumerable().WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            // Value is non-null here because the query filtered out null and empty values.
            values.Add(new("Secrets", $"secret '{secret.Name}'", secret.Value!, cipherText => secret.Value = cipherText, IsCliXml: true, secret, nameof(secret.Value)));
            reading.Report(values.Count);
        }

        await foreach (var git in gitSettings.AsAsyncEnumerable().WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            values.Add(new("Git passwords", $"Git password for '{git.Remote}'", git.Password!, cipherText => git.Password = cipherText, IsCliXml: false, git, nameof(git.Password)));
            reading.Report(values.Count);
        }

        await foreach (var sshKey in sshKeys.AsAsyncEnumerable().WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            values.Add(new("SSH private keys", $"SSH key '{sshKey.Name}'", sshKey.PrivateKey!, cipherText => sshKey.PrivateKey = cipherText, IsCliXml: false, sshKey, nameof(sshKey.PrivateKey)));
            reading.Report(values.Count);
        }

        await foreach (var item in cacheItems.AsAsyncEnumerable().WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            // Keeps only values whose prefix matches exactly; the prefix is cut off, so CipherText
            // holds just the encrypted part.
            if (item.Value!.StartsWith(EncryptedCachePrefix, StringComparison.Ordinal))
            {
                values.Add(new(
                    "Encrypted cache entries",
                    $"cache entry '{item.Key}'",
                    item.Value[EncryptedCachePrefix.Length..],
                    cipherText => item.Value = EncryptedCachePrefix + cipherText,
                    IsCliXml: false,
                    item,
                    nameof(item.Value)));

                reading.Report(values.Count);
            }
        }

        // Passing the real count corrects the total when cache rows counted by the query failed
        // the ordinal check.
        reading.Complete(values.Count);
        return values;
    }

    /// <summary>
    /// Opens a fresh context, reloads every current encrypted value and requires each to decrypt
    /// with the new key; a value still holding old cipher text makes it return false.
    /// </summary>
    private async Task<bool> VerifyAsync(
        RotateEncryptionKeyOptions options,
        AdminSettings settings,
        byte[] newKey,
        CancellationToken cancellationToken)
    {
        var database = _createDatabase?.Invoke()
            ?? AdminCommandUtilities.CreateDatabaseContext(options.ConnectionString, options.DatabaseType, settings);

        try
        {
            var values = await LoadEncryptedValuesAsync(
                database,
                "Reading the values back to verify them",
                cancellationToken).ConfigureAwait(false);

            // All stops at the first value that fails to decrypt.
            return values.All(value => TryDecrypt(value, newKey, out _));
        }
        finally
        {
            if (database is not null)
            {
                await database.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Strict decryption must succeed, and a value flagged IsCliXml must also decrypt to CliXml, so
    /// a secret that decrypts to other text counts as unreadable with that key.
    /// </summary>
    private static bool TryDecrypt(EncryptedValue value, byte[] key, out string plainText) =>
        DatabaseEncryption.TryDecryptStrict(value.CipherText, key, out plainText)
        && (!value.IsCliXml || EncryptionKeyHandler.IsCliXml(plainText));

    private static bool IsAesKey(byte[] key) =>
        key.Length is 16 or 24 or NewKeyBytes;

    /// <summary>
    /// True when the path lies inside the local application data folder, compared ignoring case and
    /// with a separator appended so that a sibling folder such as LocalX does not match Local; an
    /// empty folder path gives false.
    /// </summary>
    private static bool IsPerUser(string path)
    {
        var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return localApplicationData.Length > 0
            && Path.GetFullPath(path).StartsWith(Path.TrimEndingDirectorySeparator(localApplicationData) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes the key as Base64 ASCII text, for example 32 bytes become 44 characters, into a newly
    /// created file. On Windows the file gets write-through and an explicit ACL; elsewhere it gets
    /// owner read and write only. CreateNew makes the call fail if the file already exists.
    /// </summary>
    private static void WriteKeyFile(string path, byte[] key, bool perUser, TextWriter log)
    {
        var text = System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(key));

        var stream = OperatingSystem.IsWindows()
            ? new FileInfo(path).Create(
                FileMode.CreateNew,
                System.Security.AccessControl.FileSystemRights.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough,
                CreateKeyFileSecurity(perUser, path, log))
            : new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            });

        try
        {
            using (stream)
            {
                stream.Write(text);
            }
        }
        catch
        {
            // Stream creation failures happen before this try, so a file that already existed at
            // the path is not deleted here; only a failed write removes the new file.
            File.Delete(path);
            throw;
        }
    }

    /// <summary>
    /// Builds an ACL that drops inherited rules and gives SYSTEM full control. Per-user paths add
    /// the current user. Other paths add Administrators and then either the service account with
    /// read access or, when no service is registered, the current user along with a log line. A
    /// registered service with a blank or LocalSystem account gets no extra entry.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static System.Security.AccessControl.FileSecurity CreateKeyFileSecurity(bool perUser, string path, TextWriter log)
    {
        var security = new System.Security.AccessControl.FileSecurity();
        // Protecting the ACL without keeping inherited rules means only the rules added here apply
        // to the key file.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, default),
            System.Security.AccessControl.FileSystemRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));

        if (perUser)
        {
            // A Universal.Server run in the console must be able to read it, so the current user keeps access.
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                GetCurrentUser(),
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
            return security;
        }

        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, default),
            System.Security.AccessControl.FileSystemRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));

        var (registered, account) = GetServiceAccount();
        if (account is not null)
        {
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                account,
                System.Security.AccessControl.FileSystemRights.Read,
                System.Security.AccessControl.AccessControlType.Allow));
        }
        else if (!registered)
        {
            var user = GetCurrentUser();
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                user,
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));

            // Translating the SID gives a readable account name for the message.
            log.WriteLine($"No PowerShell Universal service is registered, so {path} is readable by SYSTEM, Administrators and {user.Translate(typeof(System.Security.Principal.NTAccount))}. Grant read access to the account that runs the server if it is another one.");
        }

        return security;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static System.Security.Principal.SecurityIdentifier GetCurrentUser() =>
        System.Security.Principal.WindowsIdentity.GetCurrent().User
        ?? throw new InvalidOperationException("The current user could not be resolved to secure the key file.");

    /// <summary>
    /// Reads the ObjectName of the service from the registry and returns whether the service exists
    /// and its account SID. A missing key gives (false, null), a blank or LocalSystem account gives
    /// (true, null), and any other name is translated to a SID.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static (bool registered, System.Security.Principal.SecurityIdentifier? account) GetServiceAccount()
    {
        using var service = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PowerShellUniversal");
        var account = service?.GetValue("ObjectName") as string;

        if (string.IsNullOrWhiteSpace(account) || account.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase))
        {
            return (service is not null, default);
        }

        // A leading .\ means an account on this computer, so the dot is replaced by the machine
        // name before translation, for example .\svc becomes MACHINE\svc.
        if (account.StartsWith(@".\", StringComparison.Ordinal))
        {
            account = Environment.MachineName + account[1..];
        }

        return (true, (System.Security.Principal.SecurityIdentifier)new System.Security.Principal.NTAccount(account)
            .Translate(typeof(System.Security.Principal.SecurityIdentifier)));
    }

    /// <summary>
    /// Sets Secrets:Database:EncryptionKey_File in appsettings and creates missing sections.
    /// Comments and trailing commas are accepted on read, but comments are not written back. The
    /// file is replaced through a temporary file beside it, which copies the original's access
    /// rules on Windows and is owner-only elsewhere.
    /// </summary>
    private static void SetKeyFileSetting(string appSettingsPath, string keyFile)
    {
        var options = new System.Text.Json.JsonDocumentOptions { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true };
        var text = File.ReadAllText(appSettingsPath);

        var root = System.Text.Json.Nodes.JsonNode.Parse(text, default, options) as System.Text.Json.Nodes.JsonObject
            ?? throw new InvalidDataException($"{appSettingsPath} does not contain a JSON object.");

        // Existing sections are reused whatever their casing, since JSON configuration binding is case insensitive
        // and adding { "Database": ... } next to an existing "database" would be read as a duplicate key.
        var secrets = FindProperty(root, "Secrets");
        // A missing value, or a value that is not an object, under that name is replaced by an
        // empty object.
        if (root[secrets] is not System.Text.Json.Nodes.JsonObject secretsNode)
        {
            secretsNode = new System.Text.Json.Nodes.JsonObject();
            root[secrets] = secretsNode;
        }

        var database = FindProperty(secretsNode, "Database");
        if (secretsNode[database] is not System.Text.Json.Nodes.JsonObject databaseNode)
        {
            databaseNode = new System.Text.Json.Nodes.JsonObject();
            secretsNode[database] = databaseNode;
        }

        databaseNode[FindProperty(databaseNode, "EncryptionKey_File")] = keyFile;

        // The GUID suffix gives each run its own temporary name, so CreateNew does not collide
        // with an earlier file.
        var temporaryPath = $"{appSettingsPath}.{Guid.NewGuid():N}.tmp";
        var content = System.Text.Encoding.UTF8.GetBytes(root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

        try
        {
            var stream = OperatingSystem.IsWindows()
                ? new FileInfo(temporaryPath).Create(
                    FileMode.CreateNew,
                    System.Security.AccessControl.FileSystemRights.Write,
                    FileShare.None,
                    bufferSize: 4096,
                    FileOptions.None,
                    CopyAccessRules(appSettingsPath))
                : new FileStream(temporaryPath, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                });

            using (stream)
            {
                stream.Write(content);
            }

            // File.Replace swaps the new content into place; afterwards the temporary path no
            // longer exists, and deleting a missing file does not throw.
            File.Replace(temporaryPath, appSettingsPath, destinationBackupFileName: default);
        }
        finally
        {
            File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Returns the existing key that matches ignoring case, or the name itself; with a "secrets"
    /// key present, looking up "Secrets" returns "secrets".
    /// </summary>
    private static string FindProperty(System.Text.Json.Nodes.JsonObject node, string name) =>
        node.Select(static property => property.Key).FirstOrDefault(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) ?? name;

    /// <summary>
    /// Copies only the access section of the file's security descriptor through its SDDL form, so
    /// the rewritten appsettings keeps the same access rules.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static System.Security.AccessControl.FileSecurity CopyAccessRules(string path)
    {
        var existing = new FileInfo(path).GetAccessControl(System.Security.AccessControl.AccessControlSections.Access);
        var security = new System.Security.AccessControl.FileSecurity();
        security.SetSecurityDescriptorSddlForm(existing.GetSecurityDescriptorSddlForm(System.Security.AccessControl.AccessControlSections.Access), System.Security.AccessControl.AccessControlSections.Access);
        return security;
    }

    /// <summary>
    /// Looks for processes named Universal.Server and disposes the returned process handles; if
    /// none are found it checks IIS worker processes.
    /// </summary>
    private static bool IsServerRunning()
    {
        var processes = System.Diagnostics.Process.GetProcessesByName("Universal.Server");

        foreach (var process in processes)
        {
            process.Dispose();
        }

        return processes.Length > 0 || IsHostedInIis();
    }

    /// <summary>Detects an IIS-hosted Universal.Server, whose worker process is w3wp.exe.</summary>
    private static bool IsHostedInIis()
    {
        var hosted = false;

        foreach (var process in System.Diagnostics.Process.GetProcessesByName("w3wp"))
        {
            using (process)
            {
                try
                {
                    // A worker counts as hosting when any loaded module's folder also holds
                    // Universal.Server.dll.
                    hosted |= process.Modules.Cast<System.Diagnostics.ProcessModule>().Any(module =>
                    {
                        var directory = Path.GetDirectoryName(module.FileName);
                        return directory is not null && File.Exists(Path.Combine(directory, "Universal.Server.dll"));
                    });
                }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                    // A worker serving another application pool that psu has no permission to inspect.
                    hosted = true;
                }
            }
        }

        return hosted;
    }

    /// <summary>Counts and reports progress while values are read.</summary>
    private sealed class Progress
    {
        /// <summary>
        /// Live updates are throttled to one every 250 ms; the final Complete write is not
        /// throttled.
        /// </summary>
        private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(250);

        private readonly TextWriter _log;
        private readonly bool _live;
        private readonly string _label;
        private readonly System.Diagnostics.Stopwatch _sinceUpdate = System.Diagnostics.Stopwatch.StartNew();
        private int _total;

        public Progress(TextWriter log, bool live, string label, int total)
        {
            _log = log;
            _live = live;
            _label = label;
            _total = total;

            if (_live)
            {
                // Live mode shows a zero count at once, before the first report.
                Write(done: 0);
            }
        }

        public void Report(int done)
        {
            if (!_live || _sinceUpdate.Elapsed < Interval)
            {
                return;
            }

            Write(done);
            _sinceUpdate.Restart();
        }

        public void Complete(int? done = default)
        {
            // A count passed in replaces the total, so the final line always shows 100%.
            _total = done ?? _total;
            Write(_total);
            _log.WriteLine();
        }

        private void Write(int done)
        {
            // Integer division rounds down: 2500 of 3000 gives 83; a zero total shows 100 so empty
            // runs do not divide by zero.
            var percent = _total == 0 ? 100 : done * 100 / _total;
            // In live mode the carriage return moves to the start of the line, so each write
            // overwrites the previous one.
            _log.Write($"{(_live ? "\r" : string.Empty)}{_label}: {done} of {_total} ({percent}%)");
        }
    }

    /// <summary>
    /// UpdateAppSettings is true only for a newly created key file that appsettings must be made to
    /// reference.
    /// </summary>
    private sealed record TargetKeyFile(string KeyFile, bool UpdateAppSettings);

    /// <summary>
    /// CipherText is the stored text without any cache prefix; SetCipherText writes new cipher text
    /// back to Entity, and Property names the member marked modified when saving.
    /// </summary>
    private sealed record EncryptedValue(
        string Kind,
        string Description,
        string CipherText,
        Action<string> SetCipherText,
        bool IsCliXml,
        object Entity,
        string Property);
}
