/*
 * Turns an authenticated principal into one that carries role and permission claims. EvaluateAsync
 * works out a username and, when identities are limited, turns away users with no identity row. It
 * then collects role names in one of two ways: from the identity's assigned roles, or by matching
 * claim rules and asking the security proxy about policy roles. Those roles, their child roles,
 * each role's permission patterns and the identity's own permissions become claims on a rebuilt
 * identity. First-time users are inserted, login events go to the job service, and results can be
 * cached by username and principal hash.
 */
using System;
using System.Linq; using UniversalAutomation; using System.Collections.Concurrent;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Services;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using Universal.Server.Utilities;
using UniversalAutomation.Common.Interfaces;

namespace PowerShellUniversal.Authentication
{
    public class ClaimsEvaluator : IClaimsEvaluator
    {
        private IDatabase database;
        private global::Universal.ISecurityProxy securityProxy;
        private IMemoryCache MemoryCache;
        private IConfigurationService ConfigService;
        private global::UniversalAutomation.IJobService JobService;
        /// <summary>
        /// Every claim this class adds carries this issuer, and ClaimsTransformation looks for the
        /// same string to tell that a principal has already been evaluated.
        /// </summary>
        private INotificationService NotificationService; private const string Issuer = "https://www.identity.example";
        private readonly ILogger _logger;

        public ClaimsEvaluator(IDatabase database, global::Universal.ISecurityProxy securityProxy, ILogger<ClaimsEvaluator> logger, IMemoryCache memoryCache, IConfigurationService configService, global::UniversalAutomation.IJobService jobService, INotificationService notificationService)
        {
            this.database = database;
            this.securityProxy = securityProxy;
            MemoryCache = memoryCache;
            ConfigService = configService;
            JobService = jobService;
            NotificationService = notificationService;
            _logger = logger;
        }

        /// <summary>
        /// Filled with the resolved username and the hash code of the serializable principal, so
        /// the same user presenting different claims gets a separate cache entry.
        /// </summary>
        private const string ClaimsCacheKey = "Claims_{0}_{1}";
        /// <summary>
        /// With cache false the cache is neither read nor written. httpContext may be null, in
        /// which case the login event reports empty addresses and the ports stay empty. userInfo is
        /// passed only to the security proxy's policy check.
        /// </summary>
        public async Task<ClaimsPrincipal> EvaluateAsync(ClaimsPrincipal principal, HttpContext httpContext, bool cache = false, string userInfo = null)
        {
            // Lowercased here, but the claim-value fallbacks below are used as found.
            var username = principal.Identity?.Name?.ToLower();


            if (principal.Identity == null)
            {
                _logger.LogWarning("Principal identity is null");
                return principal;
            }

            // The resulting identity's claims, authentication type and role claim type are copied
            // into every principal this method builds.
            var id = (ClaimsIdentity)principal.Identity;

            if (id == null)
            {
                return principal;
            }

            // Tracks which claim the username came from, so rebuilt identities use it as their
            // name claim type and Name still resolves to the same value.
            var claimType = id.NameClaimType;

            if (string.IsNullOrEmpty(username))
            {
                claimType = "preferred_username";
                username = principal.FindFirstValue(claimType);
            }

            if (string.IsNullOrEmpty(username))
            {
                // Second fallback, used when neither Identity.Name nor preferred_username gives a
                // value.
                claimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier";
                username = principal.FindFirstValue(claimType);
            }


            // Assumes at least one Settings row exists, since First throws on an empty table.
            var settings = this.database.GetTable<Settings>().First();

            if (settings.LimitIdentities)
            {
                var identity = this.database.GetTable<Identity>().GetByName(username);

                if (identity == null)
                {
                    _logger.LogInformation("User cannot login because it is not a part of the identity table.");
                    await NotificationService.SendNotification(new Notification { Title = "Unauthorized Login Attempt", Description = $"User {username} attempted to login but is not added as an identity and Limit Identities is enabled.", Level = NotificationLevel.Warning, CreatedTime = DateTime.UtcNow });

                    // Unknown users still get a principal with their original claims but no roles
                    // or permissions, and this early return skips both the cache and identity
                    // creation.
                    var ciLimited = new ClaimsIdentity(id.Claims, id.AuthenticationType, claimType, id.RoleClaimType);
                    return new ClaimsPrincipal(ciLimited);
                }
            }

            _logger.LogInformation($"Evaluating claims for {username}, Cache: {cache}");

            var serializablePrincipal = principal.ToSerializableClaimPrincipal();
            var key = string.Format(ClaimsCacheKey, username, serializablePrincipal.GetHashCode());

            // Evaluation runs when caching is off, on a cache miss, or when the cached entry is
            // null; otherwise the cached principal is returned unchanged.
            if (!cache || !MemoryCache.TryGetValue(key, out ClaimsPrincipal principalValue) || principalValue == null)
            {
                _logger.LogDebug("Running claims evaluation");
                // The bag may hold the same name more than once, for example a role and its
                // canonical casing; duplicates are removed with an ordinal Distinct when claims
                // are built.
                var validRolesBag = new ConcurrentBag<string>();
                // Case-insensitive match, so a stored "Alice" matches a resolved "alice".
                var identity = this.database.Identities.ToList().FirstOrDefault(m => m.Name.EqualsIgnoreCase(username));

                // The assigned-roles path applies only when the identity has a RoleName other than
                // "policy" and a Roles list. A missing identity, an empty RoleName or "policy"
                // falls through to rule and policy evaluation.
                if (identity?.RoleName != "policy" && !string.IsNullOrEmpty(identity?.RoleName) && identity.Roles != null)
                {
                    _logger.LogDebug($"Static claim applied: {identity.RoleName}");
                    foreach (var identityRoleName in identity.Roles)
                    {
                        var roleRecord = this.database.GetTable<Role>().GetByName(identityRoleName);
                        // A role name with no Role record is still granted as written, only
                        // without child roles or canonical casing.
                        if (roleRecord == null)
                        {
                            validRolesBag.Add(identityRoleName);
                            _logger.LogWarning("Identity {Identity} references unknown role {RoleName}.", username, identityRoleName);
                            continue;
                        }

                        validRolesBag.Add(identityRoleName);

                        // Prefer canonical casing from the database when present.
                        if (!string.Equals(roleRecord.Name, identityRoleName, StringComparison.Ordinal))
                        {
                            validRolesBag.Add(roleRecord.Name);
                        }

                        if (roleRecord.ChildRoles != null)
                        {
                            foreach (var childRole in roleRecord.ChildRoles)
                            {
                                // Child roles are added one level deep; the child's own children
                                // are not expanded here.
                                validRolesBag.Add(childRole);
                            }
                        }
                    }
                }
                else
                {
                    _logger.LogDebug("Evaluating roles.");


                    var roles = (await this.database.GetTable<Role>().GetAsync()).ToList();

                    // First pass covers enabled roles with no Policy that define a complete claim
                    // rule, such as ClaimType "groups" and ClaimValue "Admins". A role matches
                    // when the principal holds exactly that claim.
                    foreach (var role in roles.Where(m => m.Disabled == false && string.IsNullOrEmpty(m.Policy) && (m != null && m.ClaimType != null && m.ClaimValue != null && m.Name != null)))
                    {
                        if (principal.HasClaim(role.ClaimType, role.ClaimValue))
                        {
                            // HasClaim is case-sensitive; prefer the canonical role name from the database.
                            validRolesBag.Add(role.Name);

                            if (role.ChildRoles != null)
                            {
                                foreach (var childRole in role.ChildRoles)
                                {
                                    validRolesBag.Add(childRole);
                                }
                            }
                        }
                    }

                    // From here on, roles holds only enabled policy roles, so the lookup below
                    // finds child roles and casing only for those.
                    roles = roles.Where(m => m.Disabled == false && !string.IsNullOrEmpty(m.Policy)).ToList();

                    // Policy roles are judged by the security proxy against the serializable
                    // principal. Errors it reports come back in InternalErrorMessage and are
                    // logged, not thrown.
                    var authResult = await securityProxy.AuthorizeAsync(serializablePrincipal, roles, userInfo);

                    if (authResult.ValidRoles != null)
                    {
                        foreach (var role in authResult.ValidRoles)
                        {
                            _logger.LogInformation($"{username} is part of role {role}");

                            // A returned name matching no policy role is still added, but without
                            // child roles.
                            var roleRecord = roles.FirstOrDefault(m => m.Name.EqualsIgnoreCase(role));

                            validRolesBag.Add(role);

                            // Prefer canonical casing from the database when present.
                            if (roleRecord?.Name != null && !string.Equals(roleRecord.Name, role, StringComparison.Ordinal))
                            {
                                validRolesBag.Add(roleRecord.Name);
                            }

                            if (roleRecord?.ChildRoles != null)
                            {
                                foreach (var childRole in roleRecord.ChildRoles)
                                {
                                    validRolesBag.Add(childRole);
                                }
                            }
                        }
                    }


                    if (!string.IsNullOrEmpty(authResult.InternalErrorMessage))
                    {
                        _logger.LogError(authResult.InternalErrorMessage);
                    }
                }

                // The insert happens only if a second lookup of the whole Identity table still
                // finds no match. Otherwise the existing row is used, and no NewUserLogin event is
                // raised.
                if (identity == null)
                {
                    _logger.LogInformation($"{username} is not in the database. Adding identity.");
                    identity = new Identity { Name = username };

                    var exists = this.database.GetTable<Identity>().ToList().FirstOrDefault(m => m.Name.EqualsIgnoreCase(username));

                    if (exists == null)
                    {
                        await database.GetTable<Identity>().InsertAsync(identity);

                        // Assigned after the insert, so the roles sit on the in-memory object
                        // passed with the NewUserLogin event.
                        identity.Roles = validRolesBag.ToList();

                        JobService.TriggerEvent(EventType.NewUserLogin, identity, "User", false);
                    }
                    else
                    {
                        identity = exists;
                    }
                }


                var lastEndpoint = string.Empty;
                var lastEndpointLocal = string.Empty;
                var localPortString = string.Empty;
                var remotePortString = string.Empty;

                // Without an HttpContext, as in claims transformation, the addresses stay empty
                // and the ports stay empty strings.
                if (httpContext != null)
                {
                    if (httpContext.Connection.RemoteIpAddress != null)
                    {
                        lastEndpoint = httpContext.Connection.RemoteIpAddress.ToString();
                    }

                    if (httpContext.Connection.LocalIpAddress != null)
                    {
                        lastEndpointLocal = httpContext.Connection.LocalIpAddress.ToString();
                    }

                    localPortString = httpContext.Connection.LocalPort.ToString();
                    remotePortString = httpContext.Connection.RemotePort.ToString();
                }

                // A failing UserLogin trigger is only logged, so login still completes; the
                // NewUserLogin trigger above has no such guard.
                try
                {
                    JobService.TriggerEvent(EventType.UserLogin, new { username = identity.Name, remoteAddress = lastEndpoint, localAddress = lastEndpointLocal, localPort = localPortString, remotePort = remotePortString }, "data", false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to trigger user login event.");
                }

                // Starts from a copy of the incoming claims, with name and role claim types
                // carried over, so the caller's principal is not changed.
                var ci = new ClaimsIdentity(id.Claims, id.AuthenticationType, claimType, id.RoleClaimType);

                // Ordinal Distinct keeps names that differ only in case, such as "admin" and
                // "Admin", as separate roles.
                foreach (var role in validRolesBag.Distinct(StringComparer.Ordinal))
                {
                    SetRolePermissions(ci, role);

                    // Skips adding a standard role claim the incoming principal already had for
                    // this role.
                    if (!ci.Claims.Any(m => m.Type == ClaimTypes.Role && m.Value == role))
                    {
                        ci.AddClaim(new Claim(ClaimTypes.Role, role, ClaimValueTypes.String, Issuer));
                    }
                }

                // Marks the principal as having been through role assignment.
                ci.AddClaim(new Claim("RolesAssigned", "true", ClaimValueTypes.String, Issuer));

                // Permissions assigned directly to the identity add PSUPermission claims on top of
                // those from roles.
                var permissions = await database.GetTable<Permission>().WhereAsync(m => m.Identity == identity);

                foreach (var p in permissions.ToArray())
                {
                    if (string.IsNullOrWhiteSpace(p.IdentifierRegex))
                    {
                        _logger.LogWarning("Identity {Identity} contains an empty permission identifier.", username);
                        continue;
                    }

                    ci.AddClaim(new Claim("PSUPermission", p.IdentifierRegex, ClaimValueTypes.String, Issuer));
                }

                // This reverses the claims to be a bit more inline with what one might expect with the most valueable claim first.
                ci = new ClaimsIdentity(ci.Claims.Reverse(), id.AuthenticationType, claimType, id.RoleClaimType);

                // The returned principal is new, built from the reversed claims.
                var principal2 = new ClaimsPrincipal(ci);

                if (cache)
                {
                    // The setting is read as minutes despite the variable name; an empty value
                    // gives 60 minutes, and a non-numeric value makes int.Parse throw.
                    var cacheSeconds = ConfigService.GetSetting(ConfigurationSetting.ClaimsCacheMinutes);

                    if (string.IsNullOrEmpty(cacheSeconds))
                    {
                        cacheSeconds = "60";
                    }

                    MemoryCache.Set(key, principal2, new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(int.Parse(cacheSeconds)) });
                }

                return principal2;
            }
            else
            {
                return principalValue;
            }
        }

        /// <summary>
        /// Adds the role under the identity's own role claim type when that type differs from the
        /// standard one, plus one PSUPermission claim per pattern the role resolves to.
        /// </summary>
        private void SetRolePermissions(ClaimsIdentity ci, string role)
        {
            // When the types match, the caller adds the standard role claim itself, so nothing is
            // written here to avoid a duplicate.
            if (ClaimTypes.Role != ci.RoleClaimType)
            {
                ci.AddClaim(new Claim($"{ci.RoleClaimType}", role, ClaimValueTypes.String, Issuer));
            }

            foreach (var pattern in RolePermissions.GetPermissionPatterns(role, database, _logger))
            {
                ci.AddClaim(new Claim("PSUPermission", pattern, ClaimValueTypes.String, Issuer));
            }
        }
    }
}
