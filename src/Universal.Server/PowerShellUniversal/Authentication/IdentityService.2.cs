/*
 * Manages user identities stored in the management database: resolving the caller, creating and
 * updating records, checking passwords, and reading and writing each identity's UI settings as
 * JSON. Every public method that changes data wraps a private Core method in
 * ManagementModelMutation.Run or RunAsync, and the Core method does the database work.
 * Local-account password hashes live in the secret manager, not on the identity row, under the key
 * "PSUIdentity_" plus the identity name in the vault named by CredentialVault. The create,
 * password and settings methods all build and read that same key. Creates and updates write an
 * audit record after the database change, and some also raise IdentityAddedEvent through the job
 * service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Daldevel.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PowerShellUniversal.Models.Auditing;
using PowerShellUniversal.Platform;
using UniversalAutomation;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace PowerShellUniversal.Authentication;

/// <summary>
/// A service that manages identities in PowerShell Universal.
/// </summary>
public class IdentityService : IIdentityService
{
    /// <summary>
    /// Keys of the menu items pinned for a new identity, or for stored settings whose PinnedItems
    /// is null.
    /// </summary>
    private static readonly string[] DefaultPinnedKeys =
    {
        "home",
        "scripts",
        "portal"
    };

    private readonly IDatabase _database;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IJobService _jobService;
    private readonly ISecretManagerService _secretManagerService;
    private readonly IIntegratedRequestContextAccessor _integratedRequestContextAccessor;
    /// <summary>
    /// The auditing service, audit context accessor and logger are optional. When the auditing
    /// service is null, WriteAudit and WriteAuditAsync return without recording anything.
    /// </summary>
    private readonly IAuditingService? _auditingService;
    private readonly IAuditContextAccessor? _auditContextAccessor;
    private readonly ILogger<IdentityService>? _logger;

    /// <summary>
    /// Initializes a new management-model identity service.
    /// </summary>
    /// <param name="database">The active management database.</param>
    /// <param name="httpContextAccessor">The ASP.NET HTTP context accessor.</param>
    /// <param name="jobService">Triggers identity lifecycle events.</param>
    /// <param name="secretManagerService">Stores local account password hashes.</param>
    /// <param name="integratedRequestContextAccessor">Resolves the caller's security context.</param>
    /// <param name="auditingService">Records tenant identity lifecycle events.</param>
    /// <param name="auditContextAccessor">Provides the caller action context for management audit events.</param>
    /// <param name="logger">Reports audit failures without failing the identity operation.</param>
    public IdentityService(
        IDatabase database, 
        IHttpContextAccessor httpContextAccessor,
        IJobService jobService,
        ISecretManagerService secretManagerService,
        IIntegratedRequestContextAccessor integratedRequestContextAccessor,
        IAuditingService? auditingService = null,
        IAuditContextAccessor? auditContextAccessor = null,
        ILogger<IdentityService>? logger = null)
    {
        _database = database;
        _httpContextAccessor = httpContextAccessor;
        _jobService = jobService;
        _secretManagerService = secretManagerService;
        _integratedRequestContextAccessor = integratedRequestContextAccessor;
        _auditingService = auditingService;
        _auditContextAccessor = auditContextAccessor;
        _logger = logger;
    }

    /// <summary>
    /// Builds a new list on every call, so each settings object owns its own list and changing one
    /// does not change another.
    /// </summary>
    private static List<PinnedMenuItem> CreateDefaultPinnedItems() {
        return DefaultPinnedKeys.Select(key => new PinnedMenuItem {
            Key = key
        }).ToList();
    }

    /// <summary>
    /// Defaults for a new or unreadable settings blob: line numbers and minimap on, plus the
    /// default pinned items. Every other setting keeps the IdentitySettings default.
    /// </summary>
    private IdentitySettings CreateDefaultIdentitySettings() {
        return new IdentitySettings {
            EditorSettings = new EditorSettings {
                ShowLineNumbers = true,
                Minimap = true
            },
            PinnedItems = CreateDefaultPinnedItems()
        };
    }

    /// <summary>
    /// Fills PinnedItems only when it is null. An empty list is kept as it is, so an identity that
    /// unpinned every item does not get the defaults back.
    /// </summary>
    private IdentitySettings ApplyPinnedItemDefaults(IdentitySettings settings) {
        settings.PinnedItems ??= CreateDefaultPinnedItems();
        return settings;
    }

    /// <summary>
    /// Gets or creates a new identity.
    /// </summary>
    /// <param name="name">The identity name.</param>
    /// <param name="source">The identity source.</param>
    public Identity GetOrCreateIdentity(string name, IdentitySource source) {
        return ManagementModelMutation.Run(() => GetOrCreateIdentityCore(name, source));
    }

    private Identity GetOrCreateIdentityCore(string name, IdentitySource source)
    {
        // Null and empty names both throw ArgumentNullException.
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentNullException(nameof(name));
        }

        // If a record already exists, it is returned unchanged and the source argument is ignored.
        var identity = _database.GetTable<Identity>().GetByName(name);
        if (identity == null)
        {
            // New records get default settings serialized as JSON before the insert, so later
            // settings reads find a populated blob.
            identity = new Identity
            {
                Name = name,
                Source = source,
                Settings = JsonConvert.SerializeObject(CreateDefaultIdentitySettings())
            };
            _database.GetTable<Identity>().Insert(identity);
            // The audit is written after the insert so the record carries the stored Id.
            WriteAudit(AuditActionType.Create, identity);
            _jobService.TriggerEvent(EventType.IdentityAddedEvent, identity, "User", false);
        }

        return identity;
    }

    /// <summary>
    /// Resolves the identity associated with the current request.
    /// </summary>
    /// <returns>The resolved identity.</returns>
    public async Task<Identity?> GetIdentityAsync() {
        // No real awaiting happens; every branch below completes synchronously.
        await Task.CompletedTask;

        var context = _httpContextAccessor.HttpContext;
        // An authenticated HTTP user takes priority. Its name is looked up in the database, and
        // the result is null when no record has that name.
        if (!string.IsNullOrEmpty(context?.User.Identity?.Name)) {
            return _database.GetTable<Identity>().GetByName(context.User.Identity.Name);
        }

        var securityContext = _integratedRequestContextAccessor.Current;
        if (!string.IsNullOrEmpty(securityContext?.Identity?.Name)) {
            // A nonzero Id marks an identity that is already loaded, so it is returned without a
            // lookup. With Id 0, the database copy is preferred and the context identity is the
            // fallback.
            if (securityContext.Identity.Id != 0) {
                return securityContext.Identity;
            }

            var loadedIdentity = _database.GetTable<Identity>()
                .GetByName(securityContext.Identity.Name);
            return loadedIdentity ?? securityContext.Identity;
        }

        // With neither an HTTP user nor an integrated context, a new "System" identity is
        // returned. It is never inserted, so its Id keeps its default.
        return new Identity {
            Name = "System"
        };
    }

    /// <summary>
    /// Finds an app token from the current request.
    /// </summary>
    /// <returns>The token, when present.</returns>
    public AppToken? GetAppToken() {
        var context = _httpContextAccessor.HttpContext;

        string? accessToken = null;
        
        if (context != null && context.Request.Headers.ContainsKey("Authorization")) {
            accessToken = (string)context.Request.Headers["Authorization"];

            // Only the part after the last space is kept. For example, "Bearer abc123" becomes
            // "abc123", while a header with no space is used as it is.
            if (accessToken?.Contains(' ') == true) {
                accessToken = accessToken.Split(' ').Last();
            }
        }

        if (accessToken != null) {
            // The token must match a stored AppToken exactly. When none matches, the result is
            // null.
            return _database.AppTokens.Where(m => m.Token == accessToken)
                .FirstOrDefault();
        }

        return null;
    }

    /// <summary>
    /// Creates a new identity.
    /// </summary>
    /// <param name="identity">The identity to create.</param>
    /// <returns>The created identity.</returns>
    /// <exception cref="Exception">An identity password was not specified for a local account.</exception>
    public Identity CreateIdentity(Identity identity)
    {
        return ManagementModelMutation.Run(() => CreateIdentityCore(identity));
    }

    private Identity CreateIdentityCore(Identity identity)
    {
        // Settings the caller supplied are kept. Only a null value gets the serialized defaults.
        identity.Settings ??= JsonConvert.SerializeObject(CreateDefaultIdentitySettings());

        // Without a credential vault, the identity is treated as an external account. Its source
        // is forced to AzureAdAccount, no password is stored, and no duplicate-name check is made
        // before the insert.
        if (string.IsNullOrEmpty(identity.CredentialVault))
        {
            identity.Source = IdentitySource.AzureAdAccount;

            var stored = _database.GetTable<Identity>().Insert(identity);
            WriteAudit(AuditActionType.Create, stored);
            _jobService.TriggerEvent(EventType.IdentityAddedEvent, stored, "User", false);
            return stored;
        }

        if (identity.Password == null)
        {
            throw new Exception("Password is required.");
        }

        // Local accounts need a unique name, because the name also forms the secret key; a
        // duplicate would overwrite the other account's hash.
        if (_database.GetTable<Identity>().GetByName(identity.Name) != null)
        {
            throw new Exception("Identity '" + identity.Name + "' already exists.");
        }

        // The hash is stored before the row is inserted. If the insert throws, the secret has
        // already been written.
        _secretManagerService.SetSecret("PSUIdentity_" + identity.Name, HashPassword(identity.Password), identity.CredentialVault);

        identity.PasswordLastSet = DateTime.UtcNow;
        identity = _database.GetTable<Identity>().Insert(identity);
        WriteAudit(AuditActionType.Create, identity);
        return identity;
    }

    /// <summary>
    /// Updates an identity.
    /// </summary>
    /// <param name="identity">The identity to update.</param>
    /// <exception cref="Exception">The identity doesn't exist.</exception>
    public void UpdateIdentity(Identity identity)
    {
        ManagementModelMutation.Run(() => UpdateIdentityCore(identity));
    }

    private void UpdateIdentityCore(Identity identity)
    {
        // Lookup is by name first and falls back to Id. For example, an incoming identity named
        // "svc" with Id 0 that matches a stored row with Id 7 is saved as row 7.
        var existingIdentity = _database.GetTable<Identity>().GetByName(identity.Name) 
            ?? _database.GetTable<Identity>().FirstOrDefault(m => m.Id == identity.Id);

        if (existingIdentity == null)
        {
            throw new Exception("Identity '" + identity.Name + "' doesn't exist.");
        }

        identity.Id = existingIdentity.Id;

        // The password timestamp and the stored hash change only when both a password and a vault
        // are present. Other updates leave the existing secret alone.
        if (identity.Password.IsNotNullOrEmpty() && identity.CredentialVault.IsNotNullOrEmpty())
        {
            identity.PasswordLastSet = DateTime.UtcNow;
        }

        _database.GetTable<Identity>().Update(identity);
        WriteAudit(AuditActionType.Update, identity);

        // The secret is written after the row update and the audit, so a failed update leaves the
        // old hash in place.
        if (identity.Password.IsNotNullOrEmpty() && identity.CredentialVault.IsNotNullOrEmpty())
        {
            _secretManagerService.SetSecret("PSUIdentity_" + identity.Name, HashPassword(identity.Password), identity.CredentialVault);
        }
    }

    /// <summary>
    /// Updates an identity.
    /// </summary>
    /// <param name="identity">The identity to update.</param>
    /// <exception cref="Exception">The identity doesn't exist.</exception>
    public Task UpdateIdentityAsync(Identity identity)
    {
        return ManagementModelMutation.RunAsync(() => UpdateIdentityCoreAsync(identity));
    }

    /// <summary>
    /// Same flow as UpdateIdentityCore, but the row update and audit are awaited. The secret write
    /// stays synchronous.
    /// </summary>
    private async Task UpdateIdentityCoreAsync(Identity identity)
    {
        var existingIdentity = _database.GetTable<Identity>().GetByName(identity.Name)
                              ?? _database.GetTable<Identity>().FirstOrDefault(m => m.Id == identity.Id);

        if (existingIdentity == null) {
            throw new Exception("Identity '" + identity.Name + "' doesn't exist.");
        }

        identity.Id = existingIdentity.Id;

        if (identity.Password.IsNotNullOrEmpty() && identity.CredentialVault.IsNotNullOrEmpty()) {
            identity.PasswordLastSet = DateTime.UtcNow;
        }

        await _database.GetTable<Identity>().UpdateAsync(identity);
        await WriteAuditAsync(AuditActionType.Update, identity);

        if (identity.Password.IsNotNullOrEmpty() && identity.CredentialVault.IsNotNullOrEmpty()) {
            _secretManagerService.SetSecret("PSUIdentity_" + identity.Name, HashPassword(identity.Password), identity.CredentialVault);
        }
    }

    /// <summary>
    /// Validates credentials using local OS authentication.
    /// </summary>
    /// <param name="userName">The user name.</param>
    /// <param name="password">The password.</param>
    /// <returns><c>true</c> when the operating system accepts the credentials; otherwise <c>false</c>.</returns>
    public bool ValidateLocalPassword(string userName, string password)
    {
        // Returns false on any platform other than Windows, without trying to log on.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return false;
        }

        if (password.IsNullOrEmpty())
        {
            // An empty or null password is replaced by a fixed placeholder string before the logon
            // attempt.
            password = "_SA_{262E99C9-6160-4871-ACEC-4E61736B6F21}";
        }

        var domain = string.Empty;
        var username = userName;
        if (userName.Contains("\\"))
        {
            domain = userName.Split('\\').First();
            username = userName.Split('\\').Last();
        }

        // The "@" form is checked second and wins when both separators appear. For example,
        // "A\b@c" gives domain "c" and user "A\b".
        if (userName.Contains("@"))
        {
            domain = userName.Split('@').Last();
            username = userName.Split('@').First();
        }

        var nativeHandle = IntPtr.Zero;
        // The logon type and provider are fixed numeric arguments. The handle is set only on
        // success, so it is closed only when results is true.
        var results = Native.LogonUser(username, domain, password, 4, 0, ref nativeHandle);

        if (results)
        {
            Native.CloseHandle(nativeHandle);
        }

        return results;
    }

    /// <summary>
    /// Validates a password against configured password complexity requirements.
    /// </summary>
    /// <param name="password">The candidate password.</param>
    /// <returns><c>true</c> when the password satisfies the configured requirements; otherwise <c>false</c>.</returns>
    public bool ValidatePasswordComplexity(string password)
    {
        if (password == null)
        {
            return false;
        }

        // Reads the first Settings row for the configured minimum length, so a settings row must
        // exist.
        var settings = _database.GetTable<Settings>().First();

        if (password.Length < settings.PasswordLength)
        {
            return false;
        }

        // The password also needs at least one digit, one letter and one symbol or punctuation
        // character. For example, with a minimum length of 8, "abc12345" fails (no symbol) and
        // "abc1234!" passes.
        if (!password.Any(char.IsDigit))
        {
            return false;
        }

        if (!password.Any(char.IsLetter))
        {
            return false;
        }

        if (!password.Any(char.IsSymbol) && !password.Any(char.IsPunctuation))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Updates the password for a local account after validating the existing password.
    /// </summary>
    /// <param name="identity">The identity containing the new password and vault information.</param>
    public void UpdatePassword(Identity identity) {
        ManagementModelMutation.Run(() => UpdatePasswordCore(identity));
    }

    private void UpdatePasswordCore(Identity identity)
    {
        var existingIdentity = _database.GetTable<Identity>().GetByName(identity.Name);
        if (existingIdentity == null)
        {
            throw new Exception("Identity '" + identity.Name + "' doesn't exist.");
        }

        // The account must have LocalAccount set on its stored row. IsLocalAccount uses a
        // different test, a non-empty CredentialVault.
        if (!existingIdentity.LocalAccount)
        {
            throw new Exception("Identity is not a local account.");
        }

        // The vault comes from the stored row, not the caller, so the old hash is read from and
        // the new hash is written to the existing vault.
        identity.CredentialVault = existingIdentity.CredentialVault;
        var existingPassword = _secretManagerService.GetSecret<string?>(identity.CredentialVault, "PSUIdentity_" + identity.Name);
        // The old password is checked before the new one is validated, so a wrong old password is
        // reported first.
        if (existingPassword == null || !VerifyPassword(identity.OldPassword, existingPassword))
        { 
            throw new Exception("Invalid password specified.");
        }

        if (identity.Password.IsNullOrEmpty())
        {
            throw new Exception("Password is required.");
        }

        if (identity.CredentialVault.IsNullOrEmpty())
        {
            throw new Exception("CredentialVault is required.");
        }

        identity.PasswordLastSet = DateTime.UtcNow;
        // Saves through the database object rather than the Identity table, and writes no audit
        // record.
        _database.Update(identity);
        _secretManagerService.SetSecret("PSUIdentity_" + identity.Name, HashPassword(identity.Password), identity.CredentialVault);
    }

    /// <summary>
    /// Determines whether an identity is backed by local credentials.
    /// </summary>
    /// <param name="username">The identity name.</param>
    /// <returns><c>true</c> when the identity is local; otherwise <c>false</c>.</returns>
    public bool IsLocalAccount(string username)
    {
        var identity = _database.GetTable<Identity>().GetByName(username);
        if (identity == null)
        {
            return false;
        }

        return identity.CredentialVault.IsNotNullOrEmpty();
    }


    /// <summary>
    /// Replaces a local account password after validating the existing password.
    /// </summary>
    /// <param name="username">The identity name.</param>
    /// <param name="password">The existing password.</param>
    /// <param name="newPassword">The replacement password.</param>
    /// <returns><c>true</c> when the password was changed; otherwise <c>false</c>.</returns>
    public bool ResetPassword(string username, string password, string newPassword) {
        return ManagementModelMutation.Run(() => ResetPasswordCore(username, password, newPassword));
    }

    /// <summary>
    /// Reports every failure by returning false instead of throwing: unknown name, no vault, or a
    /// wrong current password.
    /// </summary>
    private bool ResetPasswordCore(string username, string password, string newPassword)
    {
        var identity = _database.GetTable<Identity>().GetByName(username);
        if (identity == null)
        {
            return false;
        }

        if (identity.CredentialVault.IsNullOrEmpty())
        {
            return false;
        }

        // ValidatePassword loads the identity again and checks the current password against its
        // stored hash.
        var existingIdentity = ValidatePassword(username, password);
        if (existingIdentity == null)
        {
            return false;
        }

        // The timestamp row is saved before the new hash is written.
        identity.PasswordLastSet = DateTime.UtcNow;
        _database.GetTable<Identity>().Update(identity);

        _secretManagerService.SetSecret("PSUIdentity_" + identity.Name, HashPassword(newPassword), identity.CredentialVault);

        return true;
    }

    /// <summary>
    /// Persists an identity's UI settings.
    /// </summary>
    /// <param name="identity">The identity receiving the settings.</param>
    /// <param name="settings">The settings model to persist.</param>
    public void UpdateIdentitySettings(Identity identity, IdentitySettings settings) {
        ManagementModelMutation.Run(() => UpdateIdentitySettingsCore(identity, settings));
    }

    private void UpdateIdentitySettingsCore(Identity identity, IdentitySettings settings)
    {
        // Replaces the whole settings blob with the given model. Nothing from the stored settings
        // is merged in.
        identity.Settings = JsonSerializer.Serialize(settings);

        _database.GetTable<Identity>().Update(identity);
        WriteAudit(AuditActionType.Update, identity);
    }

    /// <summary>
    /// Updates an identity's UI settings using an atomic read-modify-write operation.
    /// </summary>
    /// <param name="identityId">The identity identifier.</param>
    /// <param name="update">Applies the setting changes.</param>
    public Task UpdateIdentitySettingsAsync(long identityId, Action<IdentitySettings> update) {
        return ManagementModelMutation.RunAsync(() => UpdateIdentitySettingsCoreAsync(identityId, update));
    }

    private async Task UpdateIdentitySettingsCoreAsync(long identityId, Action<IdentitySettings> update)
    {
        Identity? updatedIdentity = null;
        // The read, change and serialize steps all run inside the table's UpdateAsync callback,
        // which receives the row for identityId.
        await _database.GetTable<Identity>().UpdateAsync(identityId, identity => {
            var settings = GetIdentitySettings(identity) ?? CreateDefaultIdentitySettings();
            update(settings);
            identity.Settings = JsonSerializer.Serialize(settings);
            updatedIdentity = identity;
        });
        // updatedIdentity is set only inside the callback, so no audit is written if the callback
        // never ran.
        if (updatedIdentity != null) {
            WriteAudit(AuditActionType.Update, updatedIdentity);
        }
    }

    /// <summary>
    /// Gets the UI settings for an identity.
    /// </summary>
    /// <param name="identity">The identity containing settings.</param>
    /// <returns>The identity settings or a default settings object.</returns>
    public IdentitySettings? GetIdentitySettings(Identity identity) {
        // Returns defaults for null, empty, unparsable or JSON-null settings, so callers always
        // get an object.
        if (identity.Settings.IsNullOrEmpty()) {
            return CreateDefaultIdentitySettings();
        }

        try {
            var settings = JsonSerializer.Deserialize<IdentitySettings>(identity.Settings);
            // Stored settings parsed from JSON get default pinned items only when PinnedItems was
            // missing or null.
            return settings == null ? CreateDefaultIdentitySettings() : ApplyPinnedItemDefaults(settings);
        }
        catch {
            return CreateDefaultIdentitySettings();
        }
    }

    /// <summary>
    /// Clears an identity's persisted UI settings.
    /// </summary>
    /// <param name="identityId">The identity identifier.</param>
    public Task ResetIdentitySettingsAsync(long identityId) {
        return ManagementModelMutation.RunAsync(() => ResetIdentitySettingsCoreAsync(identityId));
    }

    private async Task ResetIdentitySettingsCoreAsync(long identityId)
    {
        Identity? updatedIdentity = null;
        await _database.GetTable<Identity>().UpdateAsync(identityId, identity => {
            var settings = GetIdentitySettings(identity) ?? CreateDefaultIdentitySettings();
            // The theme is always cleared.
            identity.Theme = null;

            // With neither WebAssembly console flag set, the blob becomes null, and the next read
            // through GetIdentitySettings yields defaults.
            if (!settings.UseWasmAdminConsole && !settings.WasmAdminConsoleInvitationShown)
            {
                identity.Settings = null;
            }
            else
            {
                // Otherwise the defaults are written, carrying over the two WebAssembly console
                // flags so resetting does not change the console choice or show the invitation
                // again.
                var resetSettings = CreateDefaultIdentitySettings();
                resetSettings.UseWasmAdminConsole = settings.UseWasmAdminConsole;
                resetSettings.WasmAdminConsoleInvitationShown = settings.WasmAdminConsoleInvitationShown;
                identity.Settings = JsonSerializer.Serialize(resetSettings);
            }

            updatedIdentity = identity;
        });
        if (updatedIdentity != null) {
            WriteAudit(AuditActionType.Update, updatedIdentity);
        }
    }

    /// <summary>
    /// Validates a user name and password against the saved identity.
    /// </summary>
    /// <param name="userName">The user name.</param>
    /// <param name="password">The password.</param>
    /// <returns>The identity when the password is valid; otherwise <c>null</c>.</returns>
    public Identity? ValidatePassword(string userName, string password)
    {
        Identity? identity = _database.GetTable<Identity>().GetByName(userName);

        if (identity == null)
        {
            return null;
        }

        // Accounts without a vault have no stored hash, so they never validate here.
        if (identity.CredentialVault.IsNullOrEmpty())
        {
            return null;
        }

        // A missing secret and a hash that does not match both lead to null.
        var existingPassword = _secretManagerService.GetSecret<string?>(identity.CredentialVault, "PSUIdentity_" + identity.Name);
        if (existingPassword != null && VerifyPassword(password, existingPassword))
        {
            return identity;
        }

        return null;
    }

    private static string HashPassword(string? password)
    {
        // The password must not be null; the null-forgiving operator skips the compiler check, and
        // Encoding.GetBytes throws ArgumentNullException on null. The hash bytes are stored as
        // base64.
        var hashedPassword = Managed.HashPassword(Encoding.UTF8.GetBytes(password!));
        return Convert.ToBase64String(hashedPassword);
    }

    private async Task WriteAuditAsync(AuditActionType action, Identity identity)
    {
        if (_auditingService == null)
        {
            return;
        }

        // Audit errors are caught and logged as warnings, so the identity change that already
        // happened still completes normally.
        try
        {
            await _auditingService.WriteAsync(CreateAuditRecord(action, identity)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to write identity audit event for {IdentityName}", identity.Name);
        }
    }

    private void WriteAudit(AuditActionType action, Identity identity)
    {
        if (_auditingService == null)
        {
            return;
        }

        try
        {
            // The synchronous write is used by the non-async mutators, which cannot await.
            _auditingService.WriteSynchronously(CreateAuditRecord(action, identity));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to write identity audit event for {IdentityName}", identity.Name);
        }
    }

    private AuditRecord CreateAuditRecord(AuditActionType action, Identity identity)
    {
        // When there is no audit context, the feature becomes "identity" and the actor and route
        // stay null.
        var auditContext = _auditContextAccessor?.Current;
        return new AuditRecord
        {
            Feature = auditContext?.Source ?? "identity",
            Action = action,
            Resource = new AuditResource
            {
                Type = "identity",
                Identifier = identity.Id.ToString(),
                Name = identity.Name
            },
            UserName = auditContext?.Actor,
            Success = true,
            Outcome = "completed",
            Data = new Dictionary<string, object?>
            {
                ["source"] = identity.Source.ToString(),
                ["route"] = auditContext?.Route
            }
        };
    }

    private static bool VerifyPassword(string? password, string storedHash) {
        // A null candidate never matches.
        if (password == null) {
            return false;
        }

        try {
            var passwordHash = Convert.FromBase64String(storedHash);
            return Managed.VerifyPassword(Encoding.UTF8.GetBytes(password), passwordHash,
                null);
        }
        catch {
            // If the stored value is not valid base64 or verification throws, the stored string is
            // compared directly with the candidate. For example, a stored "x!y" fails base64
            // decoding and matches only the password "x!y".
            return storedHash.Equals(password);
        }
    }
}
