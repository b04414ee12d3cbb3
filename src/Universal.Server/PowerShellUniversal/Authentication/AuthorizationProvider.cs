/*
 * Builds ASP.NET Core authorization policies and keeps scheme state and permission results in the
 * injected memory cache. CacheAuthMethodState writes an enabled flag per scheme, and
 * IsMethodEnabled reads it back. ShouldTransformPrincipal and both policy builders use those
 * flags; the builders append every cached enabled scheme to a fixed scheme list. Permission
 * results are cached for five minutes per set and permission, and can be cleared for one set or
 * all at once by key prefix. Policies are rebuilt on every call.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PowerShellUniversal.Models;
using PowerShellUniversal.Security;
using PowerShellUniversal.Services;
using PowerShellUniversal.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;

namespace PowerShellUniversal.Authentication
{
    /// <summary>
    /// Transient lifetime means fresh instances, so all state goes through the cache rather than
    /// fields.
    /// </summary>
    [Service(typeof(IAuthMethodCache), ServiceLifetime.Transient)]
    public class AuthorizationProvider : IAuthorizationPolicyProvider, IAuthMethodCache
    {
        IDatabase _database;
        ILogger<IAuthMethodCache> _logger;
        IMemoryCache _memoryCache;
        /// <summary>
        /// Example key: scheme "Negotiate" gives "AuthMethodCache_Negotiate".
        /// </summary>
        private const string AuthMethodCacheKey = "AuthMethodCache_{0}";
        /// <summary>
        /// Example key: set "Admins" and permission "Read" give "PermissionCache_admins_Read",
        /// since only the set key is lowercased.
        /// </summary>
        private const string PermissionCacheKey = "PermissionCache_{0}_{1}";

        public AuthorizationProvider(IDatabase database, ILogger<IAuthMethodCache> logger, IMemoryCache memoryCache)
        {
            _database = database;
            _logger = logger;
            _memoryCache = memoryCache;
        }

        public void CacheAuthMethodState(string scheme, bool state)
        {
            _memoryCache.Set(string.Format(AuthMethodCacheKey, scheme), state);
        }

        public bool IsMethodEnabled(string scheme)
        {
            // A scheme with no cache entry counts as disabled, the same as one cached as false.
            return _memoryCache.TryGetValue<bool>(string.Format(AuthMethodCacheKey, scheme), out var isEnabled) && isEnabled;
        }

        public bool ShouldTransformPrincipal(string authType)
        {
            // A null auth type returns false before any cache lookup.
            if (authType == null) { return false; }

            // Returns false unless a Windows-family scheme has been cached as enabled.
            if (!IsMethodEnabled("Windows") && 
                !IsMethodEnabled("Negotiate") &&
                !IsMethodEnabled("Windows"))
            {
                _logger.LogDebug("Windows authentication is not enabled.");
                return false;
            }

            _logger.LogDebug("Checking if auth type " + authType + " should transform principal.");
            // Only these four exact, case-sensitive values lead to a transform.
            return (authType == "NTLM" || authType == "Negotiate" || authType == "Kerberos" ||
                authType == "Windows");
        }

        public void CachePermissionResult(string permissionSetKey, string permission, bool result)
        {
            // Null arguments are dropped without caching anything.
            if (permissionSetKey == null || permission == null) { return; }

            // Lowercasing the set key makes it case-insensitive, but the permission stays
            // case-sensitive. Each entry expires five minutes after it is set.
            _memoryCache.Set(string.Format(PermissionCacheKey, permissionSetKey.ToLower(), permission), result, TimeSpan.FromMinutes(5));
        }

        public bool? GetPermissionResult(string permissionSetKey, string permission)
        {
            // A null result means not cached, which callers can tell apart from a cached false.
            if (permissionSetKey == null || permission == null) { return default; }

            if (_memoryCache.TryGetValue<bool>(string.Format(PermissionCacheKey, permissionSetKey.ToLower(), permission), out var isEnabled)) {
                return isEnabled;
            }

            return default;
        }

        public void ClearPermissionResults(string permissionSetKey)
        {
            if (permissionSetKey == null) { return; }
            // Formatting with a null permission leaves an empty last slot, so set "Admins" gives
            // the prefix "PermissionCache_admins_". ToList copies the matching keys before any
            // removal starts.
            _memoryCache.GetKeys<string>().Where(m => m.StartsWith(string.Format(PermissionCacheKey, permissionSetKey.ToLower(), null))).ToList().ForEach(_memoryCache.Remove);
        }

        public void ClearPermissionResults()
        {
            // Removes permission entries for every set and leaves the scheme flags in place.
            _memoryCache.GetKeys<string>().Where(m => m.StartsWith("PermissionCache_")).ToList().ForEach(_memoryCache.Remove);
        }

        public async Task<AuthorizationPolicy> GetDefaultPolicyAsync()
        {
            await Task.CompletedTask;
            
            var schemes = new List<string>
            {
                "Cookies",
                "Bearer",
                "Basic",
                "PSU"
            };

            // An enabled Windows method in the database adds "Windows" under IIS, otherwise
            // "Negotiate".
            if (_database.GetTable<AuthenticationMethod>().ToArray().Any(m => !m.Disabled && m.Type == AuthenticationMethodType.Windows))
            {
                if (IISUtils.RunningInIis())
                {
                    schemes.Add("Windows");
                }
                else
                {
                    schemes.Add("Negotiate");
                }
            }

            _memoryCache.GetKeys<string>().Where(m => m.StartsWith("AuthMethodCache_")).ToList().ForEach(m =>
            {
                // Removing the prefix recovers the scheme name, for example
                // "AuthMethodCache_Basic" becomes "Basic".
                var authType = m.Replace("AuthMethodCache_", string.Empty);
                if (IsMethodEnabled(authType))
                {
                    schemes.Add(authType);
                }
            });

            var policyBuilder = new AuthorizationPolicyBuilder(schemes.ToArray());
            policyBuilder = policyBuilder.RequireAuthenticatedUser();
            return policyBuilder.Build();
        }

        public async Task<AuthorizationPolicy> GetFallbackPolicyAsync()
        {
            await Task.CompletedTask;
            // A null fallback policy means endpoints with no authorization metadata get no policy
            // applied.
            return null;
        }

        public async Task<AuthorizationPolicy> GetPolicyAsync(string policyName)
        {
            await Task.CompletedTask;

            // Unlike the default policy, there is no database lookup here, so Windows schemes
            // appear only when they are cached as enabled.
            var schemes = new List<string>
            {
                "PSU",
                "Cookies",
                "Bearer",
                "Basic"
            };

            _memoryCache.GetKeys<string>().Where(m => m.StartsWith("AuthMethodCache_")).ToList().ForEach(m =>
            {
                var authType = m.Replace("AuthMethodCache_", string.Empty);
                if (IsMethodEnabled(authType))
                {
                    schemes.Add(authType);
                }
            });

            var policyBuilder = new AuthorizationPolicyBuilder(schemes.ToArray());

            // System-Role Policy
            if (policyName.EndsWith("RolePolicy", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "AdministratorRolePolicy" becomes role "Administrator". This check runs
                // first, so a name that matches both patterns is treated as a role policy.
                var roleToUse = policyName.Replace("RolePolicy", string.Empty, StringComparison.OrdinalIgnoreCase);
                policyBuilder = policyBuilder.RequireRole(roleToUse);
                return policyBuilder.Build();
            }

            // Permission Policy
            if (policyName.StartsWith("PERMISSION_", StringComparison.OrdinalIgnoreCase))
            {
                // This branch adds only the permission requirement, with no explicit
                // authenticated-user requirement.
                var permissionsName = PermissionAttribute.GetPermissionsFromPolicy(policyName);

                var requirement = new PermissionRequirement(permissionsName);
                return policyBuilder.AddRequirements(requirement).Build();
            }

            // Default policy
            policyBuilder = policyBuilder.RequireAuthenticatedUser();
            // Any other policy name only requires an authenticated user on one of the listed
            // schemes.
            return policyBuilder.Build();
        }
    }
}
