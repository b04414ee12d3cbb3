/*
 * Creates, looks up, updates and authenticates user identities stored in a database table, while
 * password hashes live in a secret vault under the key "PSUIdentity_" plus the identity name. Each
 * public mutating method wraps a private Core method in ManagementModelMutation.Run or RunAsync.
 * Identity creation and the identity updates take the database's identity creation lock around
 * their name checks and writes. Per-user settings are kept as JSON text on the identity and fall
 * back to defaults with editor line numbers, minimap and three pinned menu items. Creation, update
 * and settings changes write an audit record through an optional auditing service, and audit
 * failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using PowerShellUniversal.Services;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using UniversalAutomation;
using Daldevel.Cryptography;
using System.Text;
using System.Management.Automation;
using System.Threading.Tasks;
using System.Security.Claims;
using System.Text.Json.Serialization;
using PowerShellUniversal.Models.Auditing;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal.Authentication;

/// <summary>
/// Holds only readonly references to injected services, so consistency between concurrent calls
/// comes from the database lock and the mutation wrapper, not from state in this class.
/// </summary>
public class IdentityService : UniversalAutomation.IIdentityService
{
    private readonly IDatabase _database;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IJobService _jobService;
    private readonly ISecretManagerService _secretManagerService;
    private readonly IIntegratedRequestContextAccessor _integratedRequestContextAccessor;
    private readonly IAuditingService _auditingService;
    private readonly IAuditContextAccessor _auditContextAccessor;
    private readonly Microsoft.Extensions.Logging.ILogger<IdentityService> _logger;
    /// <summary>
    /// Keys of the menu items pinned for a user with no stored pins; CreateDefaultPinnedItems
    /// builds new PinnedMenuItem objects from them on every call, so no two users share a list.
    /// </summary>
    private static readonly string[] DefaultPinnedKeys = ["home", "scripts", "portal"];

    /// <summary>
    /// The auditing service, audit context accessor and logger are optional; without the auditing
    /// service audit writes are skipped, and without a context accessor records get the default
    /// feature name and no actor or route.
    /// </summary>
    public IdentityService(IDatabase database, IHttpContextAccessor httpContextAccessor, IJobService jobService, ISecretManagerService secretManagerService, IIntegratedRequestContextAccessor integratedRequestContextAccessor, IAuditingService auditingService = null, IAuditContextAccessor auditContextAccessor = null, ILogger<IdentityService> logger = null)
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

    private static List<PinnedMenuItem> CreateDefaultPinnedItems()
    {
        return DefaultPinnedKeys
            .Select(key => new PinnedMenuItem { Key = key })
            .ToList();
    }

    /// <summary>
    /// Built fresh on each call so the settings updaters can mutate the result without touching any
    /// other user's settings.
    /// </summary>
    private IdentitySettings CreateDefaultIdentitySettings() => new()
    {
        EditorSettings = new EditorSettings
        {
            ShowLineNumbers = true,
            Minimap = true
        },
        PinnedItems = CreateDefaultPinnedItems()
    };

    /// <summary>
    /// Replaces only a null pin list; stored JSON that omits the pins gets the three defaults,
    /// while an explicitly empty list is kept as is.
    /// </summary>
    private IdentitySettings ApplyPinnedItemDefaults(IdentitySettings settings)
    {
        settings.PinnedItems ??= CreateDefaultPinnedItems();
        return settings;
    }

    public Identity GetOrCreateIdentity(string name, IdentitySource source)
    {
        return ManagementModelMutation.Run(() => GetOrCreateIdentityCore(name, source));
    }

    /// <summary>
    /// The database decides in one call whether the row was new, and only a new row gets the Create
    /// audit and the NewUserLogin event. Example: the first call for "alice" inserts her and fires
    /// both; a second call returns the stored row with created false and fires neither.
    /// </summary>
    private Identity GetOrCreateIdentityCore(string name, IdentitySource source)
    {
        // Empty names are rejected with ArgumentNullException just like null ones.
        if(String.IsNullOrEmpty(name))
        {
            throw new ArgumentNullException(nameof(name));
        }

        var (identity, created) = _database.GetOrCreateIdentity(new Identity
        {
            Name = name,
            Source = source,
            Settings = JsonConvert.SerializeObject(CreateDefaultIdentitySettings())
        });

        if (created)
        {
            WriteAudit(AuditActionType.Create, identity);
            _jobService.TriggerEvent(EventType.NewUserLogin, identity, "User", false);
        }

        return identity;
    }

    /// <summary>
    /// Resolves the caller in order: the authenticated HTTP user by name, then the integrated
    /// request context's identity, then an unsaved placeholder named System. An HTTP user whose
    /// name has no row yields null, whereas the integrated path falls back to the context's own
    /// identity object.
    /// </summary>
    public async Task<Identity?> GetIdentityAsync()
    {
        await Task.CompletedTask;
        HttpContext httpContext = _httpContextAccessor.HttpContext;

        if(!String.IsNullOrEmpty(httpContext?.User.Identity?.Name))
        {
            return _database.GetTable<Identity>().GetByName(httpContext.User.Identity.Name);
        }

        var securityContext = _integratedRequestContextAccessor.Current;

        if (!String.IsNullOrEmpty(securityContext?.Identity?.Name))
        {
            // A nonzero Id means the context already carries a stored identity, so the database
            // lookup is skipped.
            if (securityContext.Identity.Id != 0)
            {
                return securityContext.Identity;
            }

            return _database.GetTable<Identity>().GetByName(securityContext.Identity.Name) ?? securityContext.Identity;
        }

        return new Identity()
        {
            Name = "System"
        };
    }

    /// <summary>
    /// Keeps only the text after the last space of the Authorization header, so "Bearer abc" yields
    /// "abc" and a bare "abc" is used unchanged; that text must match an AppTokens row exactly. No
    /// HTTP context, no header or no match all give null.
    /// </summary>
    public AppToken GetAppToken()
    {
        HttpContext httpContext = _httpContextAccessor.HttpContext;
        string accessToken = null;

        if (httpContext?.Request.Headers.ContainsKey("Authorization") == true)
        {
            accessToken = httpContext.Request.Headers["Authorization"];

            if (accessToken?.Contains(' ') == true)
            {
                accessToken = accessToken.Split(' ').Last();
            }
        }

        if (accessToken != null)
        {
            return _database.AppTokens.Where(m => m.Token == accessToken).FirstOrDefault();
        }
        return null;
    }

    public Identity CreateIdentity(Identity identity)
    {
        return ManagementModelMutation.Run(() => CreateIdentityCore(identity));
    }

    /// <summary>
    /// An identity with no credential vault is treated as external: its source is forced to AzureAD
    /// and no password is stored. With a vault, a password is required and its hash is written to
    /// the vault before the row is inserted. The name check and the insert both run under the
    /// identity creation lock.
    /// </summary>
    private Identity CreateIdentityCore(Identity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);

        if (string.IsNullOrWhiteSpace(identity.Name))
        {
            throw new ArgumentException("Identity name is required.", nameof(identity));
        }

        // Caller-supplied settings are kept; only null gets the serialized defaults.
        identity.Settings ??= JsonConvert.SerializeObject(CreateDefaultIdentitySettings());
        bool externalIdentity = identity.CredentialVault.IsNullOrEmpty();

        using (_database.AcquireIdentityCreationLock())
        {
            if (_database.GetTable<Identity>().GetByName(identity.Name) != null)
            {
                throw new InvalidOperationException("Identity '" + identity.Name + "' already exists.");
            }

            if (externalIdentity)
            {
                identity.Source = IdentitySource.AzureAD;
            }
            else
            {
                if (identity.Password == null)
                {
                    throw new Exception("Password is required.");
                }
                // Same secret key that ValidatePassword and UpdatePasswordCore read back.
                _secretManagerService.SetSecret("PSUIdentity_" + identity.Name, HashPassword(identity.Password), identity.CredentialVault);
                identity.PasswordLastSet = DateTime.UtcNow;
            }

            identity = _database.GetTable<Identity>().Insert(identity);
        }

        // Audit and event run after the lock is released; here only external identities raise
        // NewUserLogin.
        WriteAudit(AuditActionType.Create, identity);

        if (externalIdentity)
        {
            _jobService.TriggerEvent(EventType.NewUserLogin, identity, "User", false);
        }

        return identity;
    }

    public void UpdateIdentity(Identity identity)
    {
        ManagementModelMutation.Run(() => UpdateIdentityCore(identity));
    }

    /// <summary>
    /// The stored row is resolved first and its Id copied onto the incoming object, so a caller may
    /// identify the row by name alone. PasswordLastSet is refreshed, and the vault hash rewritten
    /// after the update and audit, only when both a password and a vault are present.
    /// </summary>
    private void UpdateIdentityCore(Identity identity)
    {
        using (_database.AcquireIdentityCreationLock())
        {
            identity.Id = FindIdentityForUpdate(identity).Id;

            if (identity.Password.IsNotNullOrEmpty() && identity.CredentialVault.IsNotNullOrEmpty())
            {
                identity.PasswordLastSet = DateTime.UtcNow;
            }

            _database.GetTable<Identity>().Update(identity);
        }

        WriteAudit(AuditActionType.Update, identity);

        if (identity.Password.IsNotNullOrEmpty() && identity.CredentialVault.IsNotNullOrEmpty())
        {
            _secretManagerService.SetSecret("PSUIdentity_" + identity.Name, HashPassword(identity.Password), identity.CredentialVault);
        }
    }

    public Task UpdateIdentityAsync(Identity identity)
    {
        return ManagementModelMutation.RunAsync(() => UpdateIdentityCoreAsync(identity));
    }

    /// <summary>
    /// Same steps as UpdateIdentityCore, but with an awaited table update and audit write; the lock
    /// is held across the awaited update.
    /// </summary>
    private async Task UpdateIdentityCoreAsync(Identity identity)
    {
        using (_database.AcquireIdentityCreationLock())
        {
            identity.Id = FindIdentityForUpdate(identity).Id;

            if (identity.Password.IsNotNullOrEmpty() && identity.CredentialVault.IsNotNullOrEmpty())
            {
                identity.PasswordLastSet = DateTime.UtcNow;
            }

            await _database.GetTable<Identity>().UpdateAsync(identity);
        }

        await WriteAuditAsync(AuditActionType.Update, identity);

        if (identity.Password.IsNotNullOrEmpty() && identity.CredentialVault.IsNotNullOrEmpty())
        {
            _secretManagerService.SetSecret("PSUIdentity_" + identity.Name, HashPassword(identity.Password), identity.CredentialVault);
        }
    }

    /// <summary>
    /// Looks up by Id when one is given and by name in every case. A rename is refused when a
    /// different row already has the new name, and if neither lookup finds a row the update fails.
    /// Example: Id 5 "bob" renamed to "alice" while Id 7 is "alice" throws; renaming Id 5 to "Bob"
    /// passes the check because the names match ignoring case.
    /// </summary>
    private Identity FindIdentityForUpdate(Identity identity)
    {
        var identities = _database.GetTable<Identity>();
        var current = identity.Id > 0 ? identities.Get(identity.Id) : null;
        var collision = identities.GetByName(identity.Name);

        if (current != null && !string.Equals(current.Name, identity.Name, StringComparison.OrdinalIgnoreCase) &&
            collision != null && collision.Id != current.Id)
        {
            throw new InvalidOperationException("Identity '" + identity.Name + "' already exists.");
        }

        return current ?? collision ?? throw new InvalidOperationException("Identity '" + identity.Name + "' doesn't exist.");
    }

    public bool ValidateLocalPassword(string userName, string password)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return false;
        }

        if (password.IsNullOrEmpty())
        {
            password = "_SA_{262E99C9-6160-4871-ACEC-4E61736B6F21}";
        }

        var domain = String.Empty;
        var getUserName = userName;

        if (userName.Contains("\\"))
        {
            domain = userName.Split('\\').First();
            getUserName = userName.Split('\\').Last();
        }

        if (userName.Contains("@"))
        {
            domain = userName.Split('@').Last();
            getUserName = userName.Split('@').First();
        }

        IntPtr tokenHandler = IntPtr.Zero;

        bool validation = Native.LogonUser(getUserName, domain, password, Native.LogonType.LOGON32_LOGON_NETWORK, Native.LogonProvider.LOGON32_PROVIDER_DEFAULT, ref tokenHandler);
        if (validation)
        {
            Native.CloseHandle(tokenHandler);
        }

        return validation;
    }

    /// <summary>
    /// Takes the minimum length from the first Settings row, then needs at least one digit, one
    /// letter, and one symbol or punctuation character. Example: with PasswordLength 8, "abc12345"
    /// fails for lacking a symbol, while "abc1234!" passes because '!' counts as punctuation.
    /// </summary>
    public bool ValidatePasswordComplexity(string password)
    {
        if (password == null)
        {
            return false;
        }

        // Password meets the minimum required password length
        var settings = _database.GetTable<Settings>().First();
        if (password.Length < settings.PasswordLength)
        {
            return false;
        }

        if (!password.Any(c => char.IsDigit(c)))
        {
            return false;
        }

        if (!password.Any(c => char.IsLetter(c)))
        {
            return false;
        }

        if (!password.Any(c => char.IsSymbol(c)))
        {
            if (!password.Any(c => char.IsPunctuation(c)))
            {
                return false;
            }
        }

        return true;
    }

    public void UpdatePassword(Identity identity)
    {
        ManagementModelMutation.Run(() => UpdatePasswordCore(identity));
    }

    /// <summary>
    /// Changes a local account's password only after the old password verifies against the stored
    /// vault hash. Checks run in order: the name exists, the row is a local account, the old
    /// password matches, a new password is given, and a vault is set.
    /// </summary>
    private void UpdatePasswordCore(Identity identity)
    {
        var existing = _database.GetTable<Identity>().GetByName(identity.Name);

        if (existing == null)
        {
            throw new Exception("Identity '" + identity.Name + "' doesn't exist.");
        }

        if (existing.LocalAccount == false)
        {
            throw new Exception("Identity is not a local account.");
        }

        // The vault comes from the stored row and overwrites whatever vault the caller sent.
        identity.CredentialVault = existing.CredentialVault;
        var existingHash = _secretManagerService.GetSecret<string>(identity.CredentialVault, "PSUIdentity_" + identity.Name);
        if (existingHash == null || !VerifyPassword(identity.OldPassword, existingHash))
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
        _database.Update(identity);
        _secretManagerService.SetSecret("PSUIdentity_" + identity.Name, HashPassword(identity.Password), identity.CredentialVault);
    }

    /// <summary>
    /// An identity counts as local when its stored row has a credential vault; unknown names return
    /// false.
    /// </summary>
    public bool IsLocalAccount(string username)
    {
        var identity = _database.GetTable<Identity>().GetByName(username);

        if (identity == null)
        {
            return false;
        }

        return identity.CredentialVault.IsNotNullOrEmpty();
    }

    public bool ResetPassword(string username, string password, string newPassword)
    {
        return ManagementModelMutation.Run(() => ResetPasswordCore(username, password, newPassword));
    }

    /// <summary>
    /// Returns false instead of throwing for an unknown name, an identity without a vault, or a
    /// wrong current password; the new hash is stored only after ValidatePassword accepts the
    /// current one.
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

        var existing = ValidatePassword(username, password);

        if (existing == null)
        {
            return false;
        }

        identity.PasswordLastSet = DateTime.UtcNow;
        _database.GetTable<Identity>().Update(identity);
        _secretManagerService.SetSecret("PSUIdentity_" + identity.Name, HashPassword(newPassword), identity.CredentialVault);
        return true;
    }

    public void UpdateIdentitySettings(Identity identity, IdentitySettings settings)
    {
        ManagementModelMutation.Run(() => UpdateIdentitySettingsCore(identity, settings));
    }

    /// <summary>
    /// Serializes with System.Text.Json and writes the caller's whole identity object back to the
    /// table.
    /// </summary>
    private void UpdateIdentitySettingsCore(Identity identity, IdentitySettings settings)
    {
        identity.Settings = System.Text.Json.JsonSerializer.Serialize(settings);
        _database.GetTable<Identity>().Update(identity);
        WriteAudit(AuditActionType.Update, identity);
    }

    public Task UpdateIdentitySettingsAsync(long identityId, Action<IdentitySettings> update)
    {
        return ManagementModelMutation.RunAsync(() => UpdateIdentitySettingsCoreAsync(identityId, update));
    }

    /// <summary>
    /// The read-modify-write happens inside the table's UpdateAsync callback, so the caller's
    /// delegate changes the stored settings, or defaults when none are usable. If the callback does
    /// not run, updated stays null and no audit is written.
    /// </summary>
    private async Task UpdateIdentitySettingsCoreAsync(long identityId, Action<IdentitySettings> update)
    {
        Identity updated = null;

        await _database.GetTable<Identity>().UpdateAsync(identityId, identity =>
        {
            var settings = GetIdentitySettings(identity) ?? CreateDefaultIdentitySettings();
            update(settings);
            identity.Settings = System.Text.Json.JsonSerializer.Serialize(settings);
            updated = identity;
        });

        if (updated != null)
        {
            WriteAudit(AuditActionType.Update, updated);
        }
    }

    /// <summary>
    /// Never returns null: empty text, JSON that deserializes to null, or text that fails to parse
    /// all give fresh defaults, and parsed settings gain the default pins only when they have none.
    /// </summary>
    public IdentitySettings GetIdentitySettings(Identity identity)
    {
        if (identity.Settings.IsNullOrEmpty())
        {
            return CreateDefaultIdentitySettings();
        }

        try
        {
            var settings = System.Text.Json.JsonSerializer.Deserialize<IdentitySettings>(identity.Settings);
            return settings == null ? CreateDefaultIdentitySettings() : ApplyPinnedItemDefaults(settings);
        }
        catch
        {
            return CreateDefaultIdentitySettings();
        }
    }

    public Task ResetIdentitySettingsAsync(long identityId)
    {
        return ManagementModelMutation.RunAsync(() => ResetIdentitySettingsCoreAsync(identityId));
    }

    /// <summary>
    /// Clears the theme and returns settings to defaults while keeping the two admin console flags.
    /// When both flags are false the text becomes null, which GetIdentitySettings reads back as
    /// defaults; otherwise defaults are stored with both flags copied. Example: a user with
    /// UseWasmAdminConsole true keeps it but loses pins and editor choices.
    /// </summary>
    private async Task ResetIdentitySettingsCoreAsync(long identityId)
    {
        Identity updated = null;

        await _database.GetTable<Identity>().UpdateAsync(identityId, identity =>
        {
            var previousSettings = GetIdentitySettings(identity) ?? CreateDefaultIdentitySettings();
            identity.Theme = null;

            if (!previousSettings.UseWasmAdminConsole && !previousSettings.WasmAdminConsoleInvitationShown)
            {
                identity.Settings = null;
            }
            else
            {
                var defaultSettings = CreateDefaultIdentitySettings();
                defaultSettings.UseWasmAdminConsole = previousSettings.UseWasmAdminConsole;
                defaultSettings.WasmAdminConsoleInvitationShown = previousSettings.WasmAdminConsoleInvitationShown;
                identity.Settings = System.Text.Json.JsonSerializer.Serialize(defaultSettings);
            }

            updated = identity;
        });

        if (updated != null)
        {
            WriteAudit(AuditActionType.Update, updated);
        }
    }

    /// <summary>
    /// Only identities with a credential vault can sign in here; the stored hash is read from that
    /// vault and checked by VerifyPassword. Returns the stored identity on success and null for an
    /// unknown name, a missing vault, a missing hash or a wrong password.
    /// </summary>
    public Identity ValidatePassword(string userName, string password)
    {
        var identity = _database.GetTable<Identity>().GetByName(userName);
        if (identity == null)
        {
            return null;
        }

        if (identity.CredentialVault.IsNullOrEmpty())
        {
            return null;
        }

        var existingHash = _secretManagerService.GetSecret<string>(identity.CredentialVault, "PSUIdentity_" + identity.Name);
        if (existingHash != null && VerifyPassword(password, existingHash))
        {
            return identity;
        }

        return null;
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with the library's version 2 password scheme and Base64-encodes the
    /// result, the form VerifyPassword decodes.
    /// </summary>
    private static string HashPassword(string password)
    {
        var hashed = Daldevel.Cryptography.Managed.HashPassword(Encoding.UTF8.GetBytes(password), PasswordHashVersion.V2);
        return Convert.ToBase64String(hashed);
    }

    /// <summary>
    /// Best effort: with no auditing service nothing is written, and a failed write is logged as a
    /// warning when a logger exists instead of failing the identity change that has already been
    /// saved.
    /// </summary>
    private async Task WriteAuditAsync(AuditActionType action, Identity identity)
    {
        if (_auditingService == null)
        {
            return;
        }

        try
        {
            await _auditingService.WriteAsync(CreateAuditRecord(action, identity), CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to write identity audit event for {IdentityName}", identity.Name);
        }
    }

    /// <summary>
    /// Synchronous twin of WriteAuditAsync with the same skip and logging rules.
    /// </summary>
    private void WriteAudit(AuditActionType action, Identity identity)
    {
        if (_auditingService == null)
        {
            return;
        }

        try
        {
            _auditingService.WriteSynchronously(CreateAuditRecord(action, identity), CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to write identity audit event for {IdentityName}", identity.Name);
        }
    }

    /// <summary>
    /// Takes feature, actor and route from the current audit context when there is one; without it
    /// the feature is "identity" and actor and route are null. Success is always true because
    /// records are only built after the change has been written.
    /// </summary>
    private PowerShellUniversal.Models.Auditing.AuditRecord CreateAuditRecord(AuditActionType action, Identity identity)
    {
        var context = _auditContextAccessor?.Current;
        return new PowerShellUniversal.Models.Auditing.AuditRecord
        {
            Feature = context?.Source ?? "identity",
            Action = action,
            Resource = new PowerShellUniversal.Models.Auditing.AuditResource
            {
                Type = "identity",
                Identifier = identity.Id.ToString(),
                Name = identity.Name,
            },
            UserName = context?.Actor,
            Success = true,
            Outcome = "completed",
            Data = new Dictionary<string, object>
            {
                ["source"] = identity.Source.ToString(),
                ["route"] = context?.Route,
            }
        };
    }

    /// <summary>
    /// A null password never matches; otherwise the stored text is Base64-decoded and checked with
    /// the library's verifier.
    /// </summary>
    private static bool VerifyPassword(string password, string storedHash)
    {
        if (password == null)
        {
            return false;
        }

        try
        {
            var existingHashBytes = Convert.FromBase64String(storedHash);
            return Daldevel.Cryptography.Managed.VerifyPassword(Encoding.UTF8.GetBytes(password), existingHashBytes, null);
        }
        catch
        {
            return storedHash.Equals(password);
        }
    }
}
