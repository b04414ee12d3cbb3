/*
 * Builds SecurityContext objects from an existing context, a ClaimsPrincipal or an explicit
 * identity with roles and permissions. Each one is stored in IMemoryCache under the context's Id,
 * so it can later be fetched with Get or dropped with Remove. When the API security model is
 * "Permissive", a caller with no context or no authenticated principal receives a System identity
 * holding the Administrator role and the ".*" permission. The CreateContextScope overloads build
 * the context the same way and pass it, together with this cache, to a SecurityContextScope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using UniversalAutomation;

namespace PowerShellUniversal.Authentication
{

    [Service(typeof(IIntegratedAuthCache), ServiceLifetime.Transient, false)]
    public class IntegratedAuthCache : IIntegratedAuthCache
    {
        IDatabase _database;
        IMemoryCache _memoryCache;
        IConfigurationService _configurationService;
        IIdentityService _identityService;

        public IntegratedAuthCache(IDatabase database, IMemoryCache memoryCache, IConfigurationService configurationService, IIdentityService identityService)
        {
            _database = database;
            _memoryCache = memoryCache;
            _configurationService = configurationService;
            _identityService = identityService;
        }

        public SecurityContext CreateContext(SecurityContext securityContext)
        {
            if (securityContext == null && _configurationService.GetSettings().Api.SecurityModel == "Permissive")
            {
                var identity = _identityService.GetOrCreateIdentity("System", IdentitySource.System);
                securityContext = new SecurityContext(identity, new[] { "Administrator" }, new[] { ".*" });
            }

            if (securityContext == null)
                return null;

            // The cached and returned context is a new object built from the input's identity,
            // roles and permissions, not the caller's own instance.
            var newContext = new SecurityContext(securityContext.Identity, securityContext.Roles, securityContext.Permissions);
            // This is a sliding expiration. Any read within an hour keeps the entry alive, and an
            // hour without access lets it expire, after which Get returns null.
            _memoryCache.Set(newContext.Id, newContext, new MemoryCacheEntryOptions { SlidingExpiration = TimeSpan.FromHours(1) });
            return newContext;
        }

        public SecurityContext CreateContext(ClaimsPrincipal claimsPrincipal)
        {
            if (claimsPrincipal?.Identity?.IsAuthenticated != true && _configurationService.GetSettings().Api.SecurityModel == "Permissive")
            {
                var identity = _identityService.GetOrCreateIdentity("System", IdentitySource.System);
                var securityContext = new SecurityContext(identity, new[] { "Administrator" }, new[] { ".*" });
                _memoryCache.Set(securityContext.Id, securityContext, new MemoryCacheEntryOptions { SlidingExpiration = TimeSpan.FromHours(1) });
                return securityContext;
            }
            else if (claimsPrincipal?.Identity?.IsAuthenticated != true)
                return new SecurityContext();

            // The principal's name is lowercased before the lookup, so for example "Admin" is
            // searched as "admin". If no row matches, an exception is thrown.
            var uaIdentity = _database.GetTable<Identity>().FirstOrDefault(m => m.Name == claimsPrincipal.Identity.Name.ToLower());

            if (uaIdentity == null)
                throw new Exception("Unknown identity: " + claimsPrincipal.Identity.Name);

            // Roles come from standard role claims and permissions from claims of type
            // "PSUPermission". All other claims are ignored.
            var roles = claimsPrincipal.Claims.Where(m => m.Type == ClaimTypes.Role).Select(m => m.Value);
            var permissions = claimsPrincipal.Claims.Where(m => m.Type == "PSUPermission").Select(m => m.Value);

            var context = new SecurityContext(uaIdentity, roles, permissions);
            _memoryCache.Set(context.Id, context, new MemoryCacheEntryOptions { SlidingExpiration = TimeSpan.FromHours(1) });

            return context;
        }

        public SecurityContext CreateContext(Identity identity, IEnumerable<string> roles, IEnumerable<string> permissions)
        {
            var context = new SecurityContext(identity, roles, permissions);
            // Set is called without entry options, so no sliding expiration is applied here,
            // unlike the other overloads.
            _memoryCache.Set(context.Id, context);
            return context;
        }

        public SecurityContextScope CreateContextScope(SecurityContext securityContext)
        {
            return new SecurityContextScope(this, securityContext);
        }

        public SecurityContextScope CreateContextScope(ClaimsPrincipal claimsPrincipal)
        {
            var securityContext = CreateContext(claimsPrincipal);
            return new SecurityContextScope(this, securityContext);
        }

        public SecurityContextScope CreateContextScope(Identity identity, IEnumerable<string> roles, IEnumerable<string> permissions)
        {
            var securityContext = CreateContext(identity, roles, permissions);
            return new SecurityContextScope(this, securityContext);
        }

        public SecurityContext Get(Guid id)
        {
            // A missing or expired id yields null rather than an exception.
            if (!_memoryCache.TryGetValue(id, out SecurityContext securityContext))
                return null;

            return securityContext;
        }

        public void Remove(Guid id)
        {
            _memoryCache.Remove(id);
        }
    }
}
