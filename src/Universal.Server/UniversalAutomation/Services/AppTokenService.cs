/*
 * Keeps a memory cache of usable app tokens, keyed "AppToken-" plus the stored token value, so
 * validating a token needs no token-table query. Load rebuilds the cache from all unrevoked
 * database rows and drops any cached token keys it did not reload; AppTokenJob calls it once a
 * minute. Add stores a new token and caches it at once, while Revoke and Delete remove the cache
 * entry and then change the database row. With enhanced app token security on, the stored and
 * cached value is the SHA-256 hex hash of the token, and IsValid hashes the presented token before
 * its lookup, so both sides use the same key.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UniversalAutomation.Common.Interfaces;
using PowerShellUniversal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Universal.Server.Services.Authentication;

namespace UniversalAutomation.Services
{
    public class AppTokenService : IAppTokenService
    {
        private IDatabase _database;
        private IMemoryCache _cache;

        private readonly IJobService _jobService;

        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        public AppTokenService(IDatabase database, IJobService jobService, Microsoft.Extensions.Logging.ILogger<AppTokenService> logger, IMemoryCache memoryCache)
        {
            _database = database;
            _jobService = jobService;
            _cache = memoryCache;
            _logger = logger;
        }


        // We load all app tokens that aren't revoked into memory cache
        [NoMissedRuns]
        public void Load()
        {
            var settings = _database.Settings.FirstOrDefault();

            // Entries not reloaded below are cleared afterwards just in case the database is changed outside of this instance.
            var staleKeys = new HashSet<string>(_cache.GetKeys<string>()
                  .Where(m => m.StartsWith("AppToken-")));

            // Revoked rows are never cached, so a token revoked in the database stops validating
            // after the next Load even if another instance revoked it.
            var tokens = _database.AppTokens.Where(m => !m.Revoked).ToArray();
            foreach (var token in tokens)
            {
                // MaximumTokenLifetime is in days, and zero or less turns the check off; with a
                // 30-day limit, a token expiring 45 days from now is skipped and not cached, while
                // one expiring in 10 days is cached.
                if (settings != null && settings.MaximumTokenLifetime > 0)
                {
                    if (token.Expiration > DateTime.UtcNow.AddDays(settings.MaximumTokenLifetime))
                    {
                        _logger.LogWarning("Token expiration is greater than the maximum token lifetime. Token will not be created.");
                        continue;
                    }
                }


                // Default roles get permissions from RolePermissions; other roles are looked up by
                // name in the Role table, and a role that is not found leaves Permissions null.
                if (RolePermissions.IsDefaultRole(token.Role))
                {
                    token.Permissions = RolePermissions.GetPermissions(token.Role).Select(m => m.GetRegexIdentifier()).ToList();
                }
                else
                {
                    var role = _database.GetTable<Role>().FirstOrDefault(m => m.Name == token.Role);
                    token.Permissions = role?.Permissions;
                    if (token.Permissions != null)
                    {
                        token.Permissions = token.Permissions.Select(m => m.GetRegexIdentifier()).ToList();
                    }
                }

                staleKeys.Remove("AppToken-" + token.Token);
                _cache.Set("AppToken-" + token.Token, token);
            }

            // Keys still in the set belong to tokens that are now revoked, past the lifetime limit
            // or gone from the database, so they are evicted.
            foreach (var key in staleKeys)
            {
                _cache.Remove(key);
            }
        }

        /// <summary>
        /// Returns null without inserting when the expiration passes the lifetime limit; otherwise
        /// returns a new object whose Token is the hash when enhanced security is on.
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

            var insertedToken = new AppToken()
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
                // The raw token then stays only in the caller's object; the database row and the
                // cache key hold the hash.
                insertedToken.Token = ComputeSha256Hash(token.Token);
            }

            _database.AppTokens.Insert(insertedToken);

            if (RolePermissions.IsDefaultRole(token.Role))
            {
                insertedToken.Permissions = RolePermissions.GetPermissions(token.Role).Select(m => m.GetRegexIdentifier()).ToList();
            }
            else
            {
                var role = _database.GetTable<Role>().FirstOrDefault(m => m.Name == token.Role);
                insertedToken.Permissions = role?.Permissions?.Select(m => m.GetRegexIdentifier())?.ToList();
            }

            _cache.Set("AppToken-" + insertedToken.Token, insertedToken);

            return insertedToken;
        }

        /// <summary>
        /// The cache entry is found under token.Token as given, so the passed object must carry the
        /// stored value, which is the hash when enhanced security is on.
        /// </summary>
        public void Revoke(AppToken token)
        {
            _cache.Remove("AppToken-" + token.Token);

            token.RevokedDate = DateTime.UtcNow;
            token.Revoked = true;

            _database.AppTokens.Update(token);
        }

        public void Delete(AppToken token)
        {
            // A token without a value has no cache key, so nothing is removed from the cache or
            // the database.
            if (token?.Token == null)
            {
                return;
            }

            _cache.Remove("AppToken-" + token.Token);

            _database.AppTokens.Delete(token);
        }

        /// <summary>
        /// On a cache hit it records LastUsed in the database; a miss or a token past the lifetime
        /// limit raises AppTokenValidationFailed, while a missing settings row returns false
        /// without raising it.
        /// </summary>
        public bool IsValid(string token, out AppToken appToken)
        {
            var settings = _database.Settings.FirstOrDefault();

            appToken = null;

            if (settings == null)
            {
                _logger.LogError("No settings found in database. Unable to validate app token.");
                return false;
            }

            if (settings.EnhancedAppTokenSecurity)
            {
                // Hashing here matches the keys that Load and Add write, and the failure event
                // below then receives the hash, not the raw token.
                token = ComputeSha256Hash(token);
            }

            var result = _cache.TryGetValue("AppToken-" + token, out appToken);

            if (result)
            {
                if (settings.MaximumTokenLifetime > 0)
                {
                    if (appToken.Expiration > DateTime.UtcNow.AddDays(settings.MaximumTokenLifetime))
                    {
                        _logger.LogWarning("Token expiration is greater than the maximum token lifetime. Token will not be created.");
                        result = false;
                    }
                }

                appToken.LastUsed = DateTime.UtcNow;
                _database.AppTokens.Update(appToken);
            }

            if (!result)
            {
                _jobService.TriggerEvent(EventType.AppTokenValidationFailed, token);
            }

            return result;
        }

         /// <summary>
         /// Returns the lowercase hex of the SHA-256 digest of the UTF-8 bytes: 32 bytes become 64
         /// characters, so the same token always maps to the same key.
         /// </summary>
         private static string ComputeSha256Hash(string rawData)
         {
             using (SHA256 sha256Hash = SHA256.Create())
             {
                 // Convert the string to bytes using UTF8 encoding
                 byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));

                 // Convert byte array to a hexadecimal string
                 StringBuilder builder = new StringBuilder();
                 for (int i = 0; i < bytes.Length; i++)
                 {
                     builder.Append(bytes[i].ToString("x2")); // "x2" for lowercase hex, "X2" for uppercase hex
                 }

                 // Return the hash string
                 return builder.ToString();
             }
         }

    }

    public class AppTokenJob : TimedHostedService
    {
        public AppTokenJob(Microsoft.Extensions.Logging.ILogger<TimedHostedService> logger, IServiceProvider serviceProvider)
            : base(logger, serviceProvider)
        {
        }

        protected override TimeSpan GetNextInterval()
        {
            return TimeSpan.FromMinutes(1);
        }

        /// <summary>
        /// The service is resolved from the provider passed to each run; awaiting a completed task
        /// only makes the method async, since Load is synchronous.
        /// </summary>
        protected override async Task RunAsync(IServiceProvider serviceProvider)
        {
            await Task.CompletedTask;

            var svc = serviceProvider.GetRequiredService<IAppTokenService>();
            svc.Load();
        }
    }

}
