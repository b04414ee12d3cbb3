/*
 * Runs claims evaluation once per principal for authentication methods the auth method cache marks
 * for transformation, with caching enabled. Principals already carrying this server's issuer are
 * returned untouched. For other methods, claims of the configured JWT role type are copied into
 * standard role claims on the first identity.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Services;

namespace PowerShellUniversal.Authentication
{
    public class ClaimsTransformation : IClaimsTransformation
    {
        private IClaimsEvaluator claimsEvaluator;
        private IServiceProvider serviceProvider;

        public ClaimsTransformation(IClaimsEvaluator claimsEvaluator, IServiceProvider serviceProvider)
        {
            this.claimsEvaluator = claimsEvaluator;
            this.serviceProvider = serviceProvider;
        }

        public async Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
        {
            // Services are resolved from a per-call scope, because this transformation holds only
            // the root provider.
            using var serviceScope = serviceProvider.CreateScope();
            var authMethodCache = serviceScope.ServiceProvider.GetRequiredService<IAuthMethodCache>();

            var configuration = serviceScope.ServiceProvider.GetRequiredService<IConfiguration>();

            var logger = serviceScope.ServiceProvider.GetRequiredService<ILogger<ClaimsTransformation>>();

            if (authMethodCache.ShouldTransformPrincipal(principal.Identity?.AuthenticationType))
            {
                logger.LogDebug("Transforming claims for " + principal.Identity?.AuthenticationType + " authentication.");

                // Must match the issuer ClaimsEvaluator stamps on its claims, or every request
                // would be evaluated again.
                if (principal.Claims.Any(m => m.Issuer.Equals("https://www.identity.example")))
                {
                    logger.LogDebug("Claims have already been transformed.");
                    return principal;
                }

                logger.LogDebug("Evaluating claims for Windows authentication.");
                // No HttpContext is passed, so the login event carries no addresses, and caching
                // is on.
                var principalWithClaims = await claimsEvaluator.EvaluateAsync(principal, null, true);

                return principalWithClaims;
            }
            else
            {
                logger.LogDebug("Skipping claims transformation.");
                var jwtRoleClaimType = configuration["Jwt:RoleClaimType"];

                // With no Jwt:RoleClaimType setting, the principal is returned as it came in.
                if (jwtRoleClaimType != null)
                {
                    // ToList copies the matches first, so adding claims does not change the
                    // sequence being enumerated.
                    foreach (var claim in principal.Claims.Where(m => m.Type == jwtRoleClaimType).ToList())
                    {
                        principal.Identities.First().AddClaim(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", claim.Value));
                    }
                }
            }

            return principal;
        }
    }
}
