/*
 * Builds SecurityContext objects from claims principals, identities and role lists, stores them in
 * the memory cache keyed by their Id, and wraps them in SecurityContextScope objects. Get fetches
 * a cached context and Remove drops it. Role claims come from ClaimTypes.Role and permissions from
 * "PSUPermission" claims. When extra execution roles are supplied, their permission patterns are
 * looked up and appended. Cached entries mostly get a one-hour sliding expiration, and
 * unauthenticated principals produce contexts that are returned but never cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using Microsoft.Extensions.Caching.Memory;
using PowerShellUniversal.Extensibility.Persistence;
using PowerShellUniversal.Extensibility.Persistence.Extensions;

namespace PowerShellUniversal.Authentication;

/// <summary>
/// This is a IntegratedAuthCache that will be used to cache the results of the integrated authentication.
/// </summary>
[Service(typeof(IIntegratedAuthCache), ServiceLifetime.Transient)]
public class IntegratedAuthCache : IIntegratedAuthCache
{
    private readonly IDatabase _database;
    /// <summary>
    /// Shared store of contexts keyed by SecurityContext.Id; Get and Remove use the same key.
    /// </summary>
    private readonly IMemoryCache _cache;
    private readonly UniversalAutomation.IIdentityService _identityService;
    private readonly ILogger<IntegratedAuthCache> _logger;
    /// <summary>
    /// This is the constructor for the IntegratedAuthCache.
    /// </summary>
    /// <param name="database">The database used to look up identities and roles.</param>
    /// <param name="memoryCache"></param>
    /// <param name="identityService">The identity service used to read users and groups.</param>
    /// <param name="logger">A logger used to report authorization issues.</param>
    public IntegratedAuthCache( IDatabase database, IMemoryCache memoryCache, UniversalAutomation.IIdentityService identityService, ILogger<IntegratedAuthCache> logger)
    {
        _database = database;
        _cache = memoryCache;
        _identityService = identityService;
        _logger = logger;
    }

    public SecurityContext CreateContext(SecurityContext securityContext)
    {
        if(securityContext == null)
        {
            return null;
        }

        // The new instance, not the argument, is what gets cached and returned.
        SecurityContext context = new(securityContext.Identity, securityContext.Roles, securityContext.Permissions, securityContext.DelegationRoles);
        // A sliding expiration drops the entry after an hour with no reads, so a context in
        // regular use stays available.
        _cache.Set(context.Id, context, new MemoryCacheEntryOptions()
        {
            SlidingExpiration = TimeSpan.FromHours(1)
        });
        return context;
    }

    public SecurityContext CreateContext(ClaimsPrincipal claimsPrincipal)
    {
        // A null principal, a missing identity or an unauthenticated one yields an empty context
        // that is not cached.
        if(claimsPrincipal is not { Identity.IsAuthenticated: true })
        {
            return new SecurityContext();
        }

        // The principal's name must match a stored Identity row, otherwise this throws.
        var identity = _database.GetTable<Identity>().GetByName(claimsPrincipal.Identity.Name) ?? throw new Exception("Unknown identity: " + claimsPrincipal.Identity.Name);

        // Both sequences are passed to the context as unevaluated LINQ queries over the claims.
        var roles = claimsPrincipal.Claims.Where(m => m.Type == ClaimTypes.Role).Select(m => m.Value);
        var permissions = claimsPrincipal.Claims.Where(m => m.Type == "PSUPermission").Select(m => m.Value);
        SecurityContext context = new(identity, roles, permissions);

        _cache.Set(context.Id, context, new MemoryCacheEntryOptions()
        {
            SlidingExpiration = TimeSpan.FromHours(1)
        });
        return context;
    }

    public SecurityContext CreateContext(Identity identity, ClaimsPrincipal claimsPrincipal, IEnumerable<string> additionalRoles = null)
    {
        if (claimsPrincipal is not { Identity.IsAuthenticated: true })
        {
            var system = _identityService.GetOrCreateIdentity("System", IdentitySource.Internal);
            // Unauthenticated callers run as the "System" identity. For example, additionalRoles
            // ["Admin"] gives roles ["Admin"], null permissions and empty delegation roles. With
            // no additionalRoles, both roles and delegation are null.
            return new SecurityContext(system, additionalRoles, null, additionalRoles is null ? null : Array.Empty<string>());
        }

        // A caller-supplied identity wins; the database is only consulted when none was given.
        identity ??= _database.GetTable<Identity>().GetByName(claimsPrincipal.Identity.Name);

        if(identity is null)
        {
            throw new Exception("Unknown identity: " + claimsPrincipal.Identity.Name);
        }

        var identityRoles = claimsPrincipal.Claims.Where(m => m.Type == ClaimTypes.Role).Select(m => m.Value).ToList();
        // Delegation roles are a snapshot of the claim roles, taken before extra roles are
        // appended, and are null when no extra roles were passed. With claim roles ["Operator"]
        // and extras ["Admin","admin"], roles become ["Operator","Admin"] while delegation stays
        // ["Operator"].
        List<string> roles = additionalRoles is null ? null : identityRoles.ToList();
        var permissions = claimsPrincipal.Claims.Where(m => m.Type == "PSUPermission").Select(m => m.Value).ToList();

        if(additionalRoles is not null)
        {
            // Case-insensitive Distinct keeps the first spelling of each role name.
            foreach(var roleName in additionalRoles.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                identityRoles.Add(roleName);

                // A role that is neither built in nor defined in the database grants no permissions;
                // warn rather than failing.
                if (!RolePermissions.IsDefaultRole(roleName) && _database.GetTable<Role>().GetByName(roleName) is null)
                {
                    _logger.LogWarning("Execution role {RoleName} does not exist; no permissions were granted.", roleName);
                    continue;
                }

                permissions.AddRange(RolePermissions.GetPermissionPatterns(roleName, _database, _logger));
            }
        }

        SecurityContext context = new(identity, identityRoles, permissions, roles);
        _cache.Set(context.Id, context, new MemoryCacheEntryOptions()
        {
            SlidingExpiration = TimeSpan.FromHours(1)
        });
        return context;
    }

    public SecurityContext CreateContext(Identity identity, IEnumerable<string> roles, IEnumerable<string> permissions, IEnumerable<string> delegationRoles = null)
    {
        SecurityContext context = new(identity, roles, permissions, delegationRoles ?? roles);
        // Stored without expiration options, unlike the other CreateContext overloads.
        _cache.Set(context.Id, context);
        return context;
    }

    /// <summary>
    /// Wraps the given context as is; nothing is added to the cache here.
    /// </summary>
    public SecurityContextScope CreateContextScope(SecurityContext securityContext)
        => new(this, securityContext);

    public SecurityContextScope CreateContextScope(ClaimsPrincipal claimsPrincipal)
    {
        var context = CreateContext(claimsPrincipal);
        return new SecurityContextScope(this, context);
    }

    public SecurityContextScope CreateContextScope(Identity identity, IEnumerable<string> roles, IEnumerable<string> permissions)
    {
        // Delegation roles default to the same roles here.
        var context = CreateContext(identity, roles, permissions);
        return new SecurityContextScope(this, context);
    }

    public SecurityContext Get(Guid id)
    {
        SecurityContext context;
        // Returns null when the entry was never cached, has expired or was removed.
        if (!_cache.TryGetValue(id, out context))
        {
            return null;
        }
        else
        {
            return context;
        }
    }

    public void Remove(Guid id)
    {
        _cache.Remove(id);
    }
}
