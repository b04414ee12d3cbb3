/*
 * Builds JWT validation parameters and decides who may grant roles on API keys. The parameter
 * factory checks issuer, audience, lifetime and signing key, and takes its signing keys from one
 * of two places: an OpenID Connect discovery document, or the configured symmetric key.
 * AppTokenSecurity lets administrators grant any role, and lets other callers grant only roles
 * they already hold, and only to themselves. It also copies tokens down to their listed metadata
 * fields.
 */
using System;
using System.Security.Cryptography;

namespace PowerShellUniversal.Authentication
{
    internal static class JwtTokenValidationParametersFactory
    {
        public static Microsoft.IdentityModel.Tokens.TokenValidationParameters Create(Microsoft.Extensions.Configuration.IConfiguration configuration, bool includeDiscoveryDocument)
        {
            var validationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
            {
                ValidateAudience = true,
                ValidateLifetime = true,
                ValidateIssuerSigningKey = true,
                ValidateIssuer = true,
                ValidIssuer = configuration["Jwt:Issuer"],
                ValidAudience = configuration["Jwt:Audience"],
                NameClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name",
                RoleClaimType = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role",
            };

            // The discovery document is used only when the caller asks for it and the setting is
            // non-empty; in that case Jwt:SigningKey is never read, so it need not be set.
            if (includeDiscoveryDocument && !string.IsNullOrEmpty(configuration["Jwt:DiscoveryDocument"]))
            {
                var refreshableConfigManager = new Microsoft.IdentityModel.Protocols.ConfigurationManager<Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration>(
                    configuration["Jwt:DiscoveryDocument"],
                    new Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfigurationRetriever(),
                    new Microsoft.IdentityModel.Protocols.HttpDocumentRetriever());

                // The document is fetched synchronously, once per call, and the keys from this
                // fetch are assigned directly to the parameters.
                var openIdConfig = refreshableConfigManager.GetConfigurationAsync(System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                validationParameters.IssuerSigningKeys = openIdConfig.SigningKeys;
                return validationParameters;
            }

            var signingKey = configuration["Jwt:SigningKey"];
            if (string.IsNullOrEmpty(signingKey))
            {
                throw new InvalidOperationException("JWT Signing Key not configured.");
            }

            // UTF-8 keys shorter than 32 bytes are zero-padded to 32. For example, "secret" gives
            // 6 bytes followed by 26 zero bytes. Keys of 32 bytes or more are used unchanged.
            var key = System.Text.Encoding.UTF8.GetBytes(signingKey);
            byte[] adjustedKey = new byte[32];

            if (key.Length < 32)
            {
                Array.Copy(key, adjustedKey, key.Length);
                Array.Fill<byte>(adjustedKey, 0, key.Length, 32 - key.Length);
            }
            else
            {
                adjustedKey = key;
            }

            validationParameters.IssuerSigningKey = new Microsoft.IdentityModel.Tokens.SymmetricSecurityKey(adjustedKey);
            return validationParameters;
        }
    }
}
namespace PowerShellUniversal.Authentication
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Claims;

    /// <summary>
    /// Enforces role-grant semantics for API key (dynamic role) administration.
    /// </summary>
    public static class AppTokenSecurity
    {
        /// <summary>
        /// Evaluates whether a caller may assign the specified role names to the target identity.
        /// </summary>
        /// <param name="principal">Caller claims principal.</param>
        /// <param name="caller">Caller identity record (may be null when unknown).</param>
        /// <param name="target">Target identity record (may be null when unknown).</param>
        /// <param name="requestedRoles">Role names being granted.</param>
        /// <param name="callerRoles">Additional caller role names.</param>
        /// <returns>True when the grant is allowed.</returns>
        public static bool CanGrant(
            ClaimsPrincipal principal,
            Identity caller,
            Identity target,
            IEnumerable<string> requestedRoles,
            IEnumerable<string> callerRoles = null)
        {
            ArgumentNullException.ThrowIfNull(requestedRoles);

            // The roles are materialised once because the sequence is enumerated twice: once for
            // the blank check and once for the final All.
            var requested = requestedRoles.ToArray();
            // Any blank role name rejects the whole request, even for an administrator, because
            // this check runs before the administrator check.
            if (requested.Any(string.IsNullOrWhiteSpace))
            {
                return false;
            }

            var effectiveRoles = callerRoles?.ToArray() ?? Array.Empty<string>();

            // An administrator role, taken either from the principal or from the extra caller
            // roles (matched case-insensitively), allows any non-blank grant to any target, even a
            // null one.
            if (principal?.IsInRole("Administrator") == true ||
                effectiveRoles.Contains("Administrator", StringComparer.OrdinalIgnoreCase))
            {
                return true;
            }

            // Non-administrators may only grant to themselves. The names must match ignoring case,
            // and both records must have the same System value. For example, caller "Bob" may
            // grant to target "bob" when both System values agree.
            if (caller?.Name == null || target?.Name == null)
            {
                return false;
            }

            if (!string.Equals(caller.Name, target.Name, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (caller.System != target.System)
            {
                return false;
            }

            // Every requested role must already be held by the caller. An empty request passes
            // here once the identity checks succeed.
            return requested.All(role =>
                principal?.IsInRole(role) == true ||
                effectiveRoles.Contains(role, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns a copy of the token with secret fields removed.
        /// </summary>
        public static AppToken MetadataOnly(AppToken token)
        {
            ArgumentNullException.ThrowIfNull(token);

            // Only the fields listed here are copied; any other AppToken member keeps its default
            // value in the result.
            return new AppToken
            {
                Id = token.Id,
                Identity = MetadataIdentity(token.Identity),
                Revoked = token.Revoked,
                Role = token.Role,
                Created = token.Created,
                Expiration = token.Expiration,
                RevokedDate = token.RevokedDate,
                CreatedBy = MetadataIdentity(token.CreatedBy),
                Description = token.Description,
                LastUsed = token.LastUsed,
            };
        }

        /// <summary>
        /// Builds a new Identity holding only Id, Name, RoleName and System, and passes null
        /// through unchanged.
        /// </summary>
        private static Identity MetadataIdentity(Identity identity)
        {
            if (identity == null)
            {
                return null;
            }

            return new Identity
            {
                Id = identity.Id,
                Name = identity.Name,
                RoleName = identity.RoleName,
                System = identity.System,
            };
        }
    }
}
