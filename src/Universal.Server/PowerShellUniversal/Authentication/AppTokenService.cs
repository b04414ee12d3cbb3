/*
 * Manages app tokens used for authentication: it stores them, optionally as SHA-256 hex digests,
 * checks incoming tokens against the database, and keeps non-revoked tokens in a memory cache
 * under keys of the form "AppToken-" plus the stored token value. Add, Revoke, Delete and IsValid
 * each keep that cache and the database in step, and write an audit record or raise an event.
 * ResolvePermissions builds each token's permission list from its comma-separated roles and its
 * identity. Settings read from the database on each call decide hashing, cache duration and the
 * maximum token lifetime.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using PowerShellUniversal.Models.Auditing;
using PowerShellUniversal.Services;
using PowerShellUniversal;

namespace PowerShellUniversal.Authentication;
public class AppTokenService : UniversalAutomation.Common.Interfaces.IAppTokenService
{
    IDatabase _database;
    UniversalAutomation.IJobService _jobService;
    IMemoryCache _memoryCache;
    /// <summary>
    /// The auditing service, audit context accessor and middleware pipeline are optional and may be
    /// null; WriteAudit and IsAllowedByMiddleware then skip their work or fall back to defaults.
    /// </summary>
    IAuditingService? _auditingService;
    IAuditContextAccessor? _auditContextAccessor;
    IMiddlewarePipeline? _middlewarePipeline;
    private readonly ILogger _logger;

    public AppTokenService(IDatabase database, UniversalAutomation.IJobService jobService,
        ILogger<AppTokenService> logger,
        IMemoryCache memoryCache,
        IAuditingService? auditingService = null,
        IAuditContextAccessor? auditContextAccessor = null,
        IMiddlewarePipeline? middlewarePipeline = null)
    {
        _database = database;
        _jobService = jobService;
        _memoryCache = memoryCache;
        _auditingService = auditingService;
        _auditContextAccessor = auditContextAccessor;
        _middlewarePipeline = middlewarePipeline;
        _logger = logger;
    }

    public void Load()
    {
        var settings = _database.Settings.FirstOrDefault();
        // Cached tokens are removed before the settings checks, so a reload with missing settings
        // or a zero cache duration still leaves no stale tokens cached.
        _memoryCache.GetKeys<string>().Where(m => m.StartsWith("AppToken-")).ToList().ForEach(_memoryCache.Remove);

        if (settings == null)
        {
            _logger.LogError("No settings found in database. Unable to load app tokens.");
            return;
        }
        if (settings.AppTokenCacheDurationSeconds == 0)
        {
            return;
        }

        // Revoked rows are skipped. Permissions are resolved at load time, so role changes made
        // later show up only once the entry expires or IsValid caches the token again.
        var tokens = _database.AppTokens.Where(m => !m.Revoked).ToArray();
        foreach (var appToken in tokens)
        {
            // A token whose expiration lies further ahead than now plus MaximumTokenLifetime days
            // is not cached. For example, with a limit of 30 days, a token expiring in 45 days is
            // skipped.
            if (settings != null && settings.MaximumTokenLifetime > 0)
            {
                if (appToken.Expiration > DateTime.UtcNow.AddDays(settings.MaximumTokenLifetime))
                {
                    _logger.LogWarning("Token expiration is greater than the maximum token lifetime. Token will not be created.");
                    continue;
                }
            }
            appToken.Permissions = ResolvePermissions(appToken);
            CacheToken(appToken, settings.AppTokenCacheDurationSeconds);
        }
    }

    /// <summary>
    /// Returns null without inserting when the requested expiration exceeds the maximum lifetime.
    /// Otherwise it returns the inserted entity with its permissions resolved.
    /// </summary>
    public AppToken Add(AppToken token)
    {
        var settings = _database.Settings.First();
        if (settings.MaximumTokenLifetime > 0)
        {
            if (token.Expiration > DateTime.UtcNow.AddDays(settings.MaximumTokenLifetime))
            {
                _logger.LogWarning("Token expiration is greater than the maximum token lifetime. Token will not be created.");
                return null;
            }
        }

        // Only these fields are copied from the caller's object. Id and Permissions come from the
        // insert and from ResolvePermissions.
        var dbToken = new AppToken()
        {
            Created = token.Created,
            CreatedBy = token.CreatedBy,
            Description = token.Description,
            Expiration = token.Expiration,
            Identity = token.Identity,
            Role = token.Role,
            Token = token.Token
        };
        if (settings.EnhancedAppTokenSecurity)
        {
            // With enhanced security only the digest is stored. The cache key below then uses the
            // digest too, which matches the key IsValid builds after hashing the incoming value.
            dbToken.Token = ComputeSha256Hash(token.Token);
        }
        dbToken = _database.GetTable<AppToken>().Insert(dbToken);
        dbToken.Permissions = ResolvePermissions(dbToken);
        if (settings.AppTokenCacheDurationSeconds > 0)
        {
            CacheToken(dbToken, settings.AppTokenCacheDurationSeconds);
        }
        WriteAudit(AuditActionType.Create, dbToken, "completed");
        return dbToken;
    }

    public void Revoke(AppToken token)
    {
        ArgumentNullException.ThrowIfNull(token);

        if (token.Token != null)
        {
            // The cache key uses the Token value as the caller passed it, so it matches only if
            // the caller holds the stored form.
            _memoryCache.Remove("AppToken-" + token.Token);
        }

        var revokedDate = DateTime.UtcNow;
        var table = _database.GetTable<AppToken>();
        var existing = table.Get(token.Id);
        // The stored token takes precedence over the caller's copy. Where the row is missing, the
        // caller's value is used.
        var rawToken = existing?.Token ?? token.Token;
        // A row that is already revoked keeps its stored digest, so revoking twice does not hash
        // it again. Otherwise the current value is hashed, which gives hash(raw) for plain tokens
        // and hash(hash(raw)) under enhanced security; IsValid's revoked-token lookup checks both
        // forms.
        var storedTokenHash = existing?.Revoked == true && existing.Token != null
            ? existing.Token
            : rawToken == null ? null : ComputeSha256Hash(rawToken);

        // Revoked, RevokedDate and Token are written as three separate updates, each filtered by
        // Id.
        table.SetProperty(appToken => appToken.Id == token.Id, appToken => appToken.Revoked, true);
        table.SetProperty(appToken => appToken.Id == token.Id, appToken => appToken.RevokedDate, revokedDate);
        table.SetProperty(appToken => appToken.Id == token.Id, appToken => appToken.Token, storedTokenHash);

        // The caller's object is updated to match the row, so the audit record carries the digest
        // and never the raw value.
        token.RevokedDate = revokedDate;
        token.Revoked = true;
        token.Token = storedTokenHash;
        WriteAudit(AuditActionType.Update, token, "revoked");
    }

    public void Delete(AppToken token)
    {
        // A null token is ignored rather than rejected, unlike Revoke.
        if (token == null)
        {
            return;
        }

        if (token.Token != null)
        {
            _memoryCache.Remove("AppToken-" + token.Token);
        }

        _database.GetTable<AppToken>().Delete(token);
        WriteAudit(AuditActionType.Delete, token, "completed");
    }

    /// <summary>
    /// Returns true only when the token exists, is not revoked, is within the lifetime limit,
    /// updates LastUsed and passes any AppTokenValidate middleware. On every false result appToken
    /// is null.
    /// </summary>
    public bool IsValid(string token, [NotNullWhen(true)] out AppToken? appToken)
    {
        var table = _database.GetTable<Settings>();
        var settings = table.FirstOrDefault();
        appToken = null;
        if (settings == null)
        {
            // This early return raises no RevokedAppTokenUsage event.
            _logger.LogError("No settings found in database. Unable to validate app token.");
            return false;
        }

        var incomingToken = token;
        // tokenFingerprint is hash(raw) and storedTokenFingerprint is hash(hash(raw)). These are
        // the two forms Revoke leaves in a revoked row.
        var tokenFingerprint = incomingToken == null ? null : ComputeSha256Hash(incomingToken);
        var storedTokenFingerprint = tokenFingerprint == null ? null : ComputeSha256Hash(tokenFingerprint);

        if (settings.EnhancedAppTokenSecurity)
        {
            token = tokenFingerprint;
        }

        var cacheKey = "AppToken-" + token;
        AppToken? cached = null;
        if (settings.AppTokenCacheDurationSeconds > 0)
        {
            // A cache hit is not trusted on its own. It only narrows the database query to the
            // cached Id, so a token revoked or changed in the database fails even while its cache
            // entry lives.
            _memoryCache.TryGetValue(cacheKey, out cached);
        }

        appToken = cached == null
            ? _database.AppTokens.FirstOrDefault(x => x.Token == token && !x.Revoked)
            : _database.AppTokens.FirstOrDefault(x => x.Id == cached.Id && x.Token == token && !x.Revoked);
        var isValid = appToken != null;
        if (isValid && settings.MaximumTokenLifetime > 0)
        {
            if (appToken.Expiration > DateTime.UtcNow.AddDays(settings.MaximumTokenLifetime))
            {
                _logger.LogWarning("Token expiration is greater than the maximum token lifetime. Token will not be created.");
                isValid = false;
            }
        }

        if (isValid)
        {
            var now = DateTime.UtcNow;
            var tokenId = appToken!.Id;
            // The LastUsed update repeats the Token and Revoked conditions. If the row was revoked
            // or changed between the read and this write, no row matches and validation fails.
            isValid = _database.AppTokens.SetProperty(x => x.Id == tokenId && x.Token == token && !x.Revoked, x => x.LastUsed, now) > 0;

            if (isValid)
            {
                appToken.LastUsed = now;
                // Permissions are resolved on every successful validation. The cache is written
                // only on a miss, so an existing entry keeps its earlier snapshot until it
                // expires.
                appToken.Permissions = ResolvePermissions(appToken);

                if (settings.AppTokenCacheDurationSeconds > 0 && cached == null)
                {
                    CacheToken(appToken, settings.AppTokenCacheDurationSeconds);
                }
            }
        }

        if (!isValid || appToken == null)
        {
            // The Id reported with the event comes from the cache hit, then from any row with the
            // same token value, then from a revoked row holding either digest. It may be null when
            // nothing matches, and the event is raised even for unknown tokens.
            _memoryCache.Remove(cacheKey);
            appToken = null;
            var rejectedToken = cached?.Id ?? _database.AppTokens.FirstOrDefault(x => x.Token == token)?.Id ??
                                _database.AppTokens.FirstOrDefault(x => x.Revoked && (x.Token == tokenFingerprint || x.Token == storedTokenFingerprint))?.Id;

            _jobService.TriggerEvent(EventType.RevokedAppTokenUsage, rejectedToken, "AppTokenId", false);
            return false;
        }

        if (!IsAllowedByMiddleware(appToken))
        {
            // A middleware rejection neither evicts the cache entry nor raises the revoked-usage
            // event.
            appToken = null;
            return false;
        }

        return true;
    }

    private bool IsAllowedByMiddleware(AppToken appToken)
    {
        // Without a pipeline, or without any AppTokenValidate middleware registered, every token
        // is allowed.
        if (_middlewarePipeline?.HasMiddleware(MiddlewareType.AppTokenValidate) != true)
        {
            return true;
        }

        var context = new AppTokenValidateMiddlewareContext
        {
            Identity = appToken.Identity?.Name,
            TokenId = appToken.Id,
            TokenIdentity = appToken.Identity?.Name,
            Roles = (appToken.Role ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            Expiration = appToken.Expiration,
            Created = appToken.Created,
            Description = appToken.Description
        };

        try
        {
            // The final delegate returns true, so a token passes when no middleware stops the
            // chain. Only MiddlewareException is turned into a rejection; other exceptions reach
            // the caller of IsValid.
            return _middlewarePipeline.Invoke(context, () => true);
        }
        catch (MiddlewareException ex)
        {
            _logger.LogWarning("App token {TokenId} was rejected by middleware: {Message}", appToken.Id, ex.Message);
            return false;
        }
    }

    void CacheToken(AppToken token, int seconds)
    {
        // The expiration is absolute, so a token used often still leaves the cache after the given
        // number of seconds.
        _memoryCache.Set("AppToken-" + token.Token, token, new MemoryCacheEntryOptions()
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(seconds)
        });
    }

    /// <summary>
    /// Returns null when no role grants anything and the token has no matching identity. Duplicates
    /// are removed only on the identity path at the end.
    /// </summary>
    List<string>? ResolvePermissions(AppToken token)
    {
        List<string>? permissions = null;
        // Roles are split on commas, trimmed, and empty entries dropped. For example,
        // "Administrator, ,Reader" gives "Administrator" and "Reader".
        foreach (var role in (token.Role ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var storedRole = _database.GetTable<Role>().GetByName(role);
            // Default roles take their pattern permissions from RolePermissions, even if a stored
            // role has the same name. Any other role needs a stored Role row.
            var roleHasPermissions = RolePermissions.IsDefaultRole(role);
            IEnumerable<string?>? roleRegexPermissions;

            if (roleHasPermissions)
            {
                roleRegexPermissions = RolePermissions.GetPermissions(role);
            }
            else
            {
                roleHasPermissions = storedRole != null;
                roleRegexPermissions = storedRole?.Permissions;
            }

            if (!roleHasPermissions)
            {
                // The uppercased role name in the key makes the warning case-insensitive per
                // token. Each token and role pair logs at most once per five minutes while the
                // entry lives.
                var cacheKey = $"UnknownAppTokenRole-{token.Id}-{role.ToUpperInvariant()}";
                if (!_memoryCache.TryGetValue(cacheKey, out _))
                {
                    _logger.LogWarning("App token {AppTokenId} references unknown role {RoleName}; no permissions were granted for that role.", token.Id, role);
                    _memoryCache.Set(cacheKey, true, TimeSpan.FromMinutes(5));
                }

                continue;
            }

            // The built-in Agent role gets no exact permissions from the Permission table, only
            // its pattern permissions.
            var isAgentRole = storedRole?.BuiltIn == true && string.Equals(storedRole.Name, "Agent", StringComparison.OrdinalIgnoreCase);
            var roleExactPermissions = isAgentRole
                ? Array.Empty<string>()
                : _database.GetTable<Permission>()
                .GetByRole(storedRole?.Name ?? role)
                .Select(permission => permission.Identifier)
                .OfType<string>()
                .ToArray();
            if (roleRegexPermissions is null && roleExactPermissions.Length == 0)
            {
                continue;
            }

            permissions ??= new List<string>();
            if (roleRegexPermissions is not null)
            {
                // Pattern permissions pass through Permission.GetRegexIdentifier, and null results
                // are dropped. Exact permissions from the table are added as they are.
                permissions.AddRange(roleRegexPermissions.Select(Permission.GetRegexIdentifier).OfType<string>());
            }

            permissions.AddRange(roleExactPermissions);
        }

        if (token.Identity?.Name is null)
        {
            return permissions;
        }

        var identity = _database.GetTable<Identity>().FirstOrDefault(identity => identity.Name == token.Identity.Name);
        if (identity == null)
        {
            return permissions;
        }

        // Permissions attached to the token's identity are converted to the pattern form as well,
        // then merged and de-duplicated with ordinal comparison.
        var identityPermissions = _database
            .GetTable<Permission>()
            .Where(permission => permission.Identity == identity)
            .ToArray()
            .Select(permission => Permission.GetRegexIdentifier(permission.Identifier))
            .OfType<string>();

        permissions ??= new List<string>();
        permissions.AddRange(identityPermissions);
        return permissions.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 digest of the UTF-8 bytes, always 64 characters, so
    /// hashing a digest again gives a different 64-character value.
    /// </summary>
    private static string ComputeSha256Hash(string rawData)
    {
        using var sha256Hash = System.Security.Cryptography.SHA256.Create();

        byte[] bytes = sha256Hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(rawData));
        var builder = new System.Text.StringBuilder();
        for (int i = 0; i < bytes.Length; i++)
        {
            builder.Append(bytes[i].ToString("x2"));
        }
        return builder.ToString();
    }

    private void WriteAudit(AuditActionType action, AppToken token, string outcome)
    {
        if (_auditingService == null)
        {
            return;
        }

        // Feature and UserName fall back to "app-token" and the token's creator when no audit
        // context is present. Success is always recorded as true.
        var context = _auditContextAccessor?.Current;
        try
        {
            var record = new AuditRecord
            {
                Feature = context?.Source ?? "app-token",
                Action = action,
                Resource = new AuditResource
                {
                    Type = "app-token",
                    Identifier = token.Id.ToString(),
                    Name = token.Description
                },
                UserName = context?.Actor ?? token.CreatedBy?.Name,
                Success = true,
                Outcome = outcome,
                Data = new Dictionary<string, object?>
                {
                    ["identity"] = token.Identity?.Name,
                    ["route"] = context?.Route
                }
            };

            _auditingService.WriteSynchronously(record, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Audit failures are logged and swallowed, so they never undo or fail the token
            // operation that has already completed.
            _logger.LogWarning(ex, "Failed to write app token audit event for {TokenId}", token.Id);
        }
    }

}
