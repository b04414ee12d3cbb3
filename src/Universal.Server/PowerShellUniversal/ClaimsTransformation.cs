/*
 * Adjusts each authenticated principal before authorization. Authentication types that the auth
 * method cache marks for transformation get their claims evaluated once. Every other principal may
 * gain role claims copied from a claim type named in configuration. Each call opens a fresh DI
 * scope to get the cache, configuration and logger, because this class holds only the evaluator
 * and the root provider. PermissionHandler repeats the same issuer check, so a principal evaluated
 * here is not evaluated again there.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Services;

namespace PowerShellUniversal
{
    public class ClaimsTransformation : IClaimsTransformation
    {
        private IClaimsEvaluator _claimsEvaluator;
        private IServiceProvider _serviceProvider;
        public ClaimsTransformation(IClaimsEvaluator claimsEvaluator, IServiceProvider serviceProvider)
        {
            _claimsEvaluator = claimsEvaluator;
            _serviceProvider = serviceProvider;
        }
        public async Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
        {
            // The scope is disposed when the method returns, so the services resolved from it must
            // not be kept after this call.
            using (var scope = _serviceProvider.CreateScope())
            {
                var authMethodCache = scope.ServiceProvider.GetRequiredService<IAuthMethodCache>();
                var configuration = scope.ServiceProvider.GetRequiredService<IConfiguration>();
                var log = scope.ServiceProvider.GetRequiredService<ILogger<ClaimsTransformation>>();


                // If the authentication method is windows, evaluate claims from the db.
                if (authMethodCache.ShouldTransformPrincipal(principal.Identity?.AuthenticationType))
                {
                    log.LogDebug($"Transforming claims for {principal.Identity?.AuthenticationType} authentication.");

                    // FormsAuthenticationService stamps the same issuer string on the claims it
                    // creates. Any claim carrying that issuer makes this method return the
                    // principal unchanged instead of evaluating it again.
                    if (principal.Claims.Any(m => m.Issuer.Equals("https://www.identity-issuer.example")))
                    {
                        log.LogDebug($"Claims have already been transformed.");
                        return principal;
                    }
                    log.LogDebug($"Evaluating claims for Windows authentication.");

                    var evaluatedClaims = await _claimsEvaluator.EvaluateAsync(principal, null, true, null);

                    return evaluatedClaims;
                }

                log.LogDebug($"Skipping claims transformation.");

                // Map the JWT claim role type to role claims
                var roleClaimType = configuration["Jwt:RoleClaimType"];

                // When the Jwt:RoleClaimType setting is absent, the principal passes through
                // untouched.
                if (roleClaimType == null)
                    return principal;

                // The matches are copied into a list first because AddClaim below changes the
                // claims being enumerated. Example: with the setting "groups" and a claim
                // groups=Admins, a Role claim with value Admins is added to the first identity.
                var rolesClaims = principal.Claims.Where(m => m.Type == roleClaimType).ToList();

                foreach (var claim in rolesClaims)
                {
                    principal.Identities.First().AddClaim(new Claim(System.Security.Claims.ClaimTypes.Role, claim.Value));
                }

                return principal;
            }
        }
    }
}
