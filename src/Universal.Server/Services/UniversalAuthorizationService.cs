/*
 * Decides whether an HTTP request may proceed and which identity it runs as. A request that is not
 * yet authenticated is tried against the PSU, Bearer, Cookies and Basic schemes in that order. It
 * may then get an interactive challenge, and certificate authentication is tried last. The
 * principal is then checked against the required roles, with 401 or 403 written to the response on
 * failure. On success a matching identity record is looked up or created, and a created one raises
 * an IdentityCreated event.
 */
using System.Management.Automation;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using PowerShellUniversal;
using PowerShellUniversal.Utilities;
using UniversalAutomation;

namespace Universal.Server.Services
{
    public class UniversalAuthorizationService : IUniversalAuthorizationService
    {
        private readonly ILogger _logger;
        public UniversalAuthorizationService(ILogger<UniversalAuthorizationService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Returns Success only after authentication and the role check pass; a challenge returns
        /// Challenge set and Success unset. The supportChallenge flag only allows a challenge; it
        /// does not force one.
        /// </summary>
        public async Task<AuthResult> AuthorizedAsync(HttpContext context, IEnumerable<string> roles, bool supportChallenge = false)
        {
            // Services come from the per-request container, so this class holds no state beyond
            // the logger.
            var authenticationService = context.RequestServices.GetService(typeof(IAuthenticationService)) as IAuthenticationService;
            var jobService = context.RequestServices.GetService(typeof(IJobService)) as IJobService;
            var database = context.RequestServices.GetService(typeof(IDatabase)) as IDatabase;

            // Starting from a failed result lets each fallback step below run until one succeeds,
            // even when the PSU step is skipped.
            AuthenticateResult authResult = AuthenticateResult.Fail("Not authenticated");
            var identityName = "";
            var result = new AuthResult();

            if (!context.User.Identity!.IsAuthenticated)
            {
                // These enabled flags affect only the challenge and certificate decisions, not the
                // order of the scheme attempts.
                var openIdConnectEnabled = database!.AuthenticationMethods.Where(m => m.Type == AuthenticationMethodType.OpenIDConnect && !m.Disabled).Exists();
                var wsFedEnabled = database.AuthenticationMethods.Where(m => m.Type == AuthenticationMethodType.WsFed && !m.Disabled).Exists();
                var saml2Enabled = database.AuthenticationMethods.Where(m => m.Type == AuthenticationMethodType.SAML2 && !m.Disabled).Exists();
                var negotiate = database.AuthenticationMethods.Where(m => m.Type == AuthenticationMethodType.Windows && !m.Disabled).Exists();
                var certificate = database.AuthenticationMethods.Where(m => m.Type == AuthenticationMethodType.Certificate && !m.Disabled).Exists();
                // Any Authorization value containing "bearer" in any letter case counts as a token
                // request and later suppresses the challenge.
                var jwtIncluded = context.Request.Headers.ContainsKey("Authorization") && context.Request.Headers["Authorization"].Any(m => m.ToLower().Contains("bearer"));
                var psInternalIncluded = context.Request.Headers.ContainsKey("Authorization") && context.Request.Headers["Authorization"].Any(m => m.ToLower().Contains("psu"));

                if (psInternalIncluded)
                {
                    _logger.LogDebug("Authenticating with Integrated");
                    authResult = await authenticationService.AuthenticateAsync(context, "PSU");
                    if (authResult.Succeeded)
                    {
                        identityName = authResult.Principal.Identity.Name;
                        result.ClaimsPrincipal = authResult.Principal;
                    }
                }
                if (!authResult.Succeeded)
                {
                    _logger.LogDebug("Authenticating with JWT");
                    authResult = await authenticationService.AuthenticateAsync(context, "Bearer");
                    if (authResult.Succeeded)
                    {
                        identityName = authResult.Principal.Identity.Name;
                        result.ClaimsPrincipal = authResult.Principal;
                    }
                }

                if (!authResult.Succeeded)
                {
                    _logger.LogDebug("Authenticating with Cookie");
                    // A cookie success sets only identityName; result.ClaimsPrincipal is left as
                    // it was.
                    authResult = await authenticationService.AuthenticateAsync(context, "Cookies");
                    if (authResult.Succeeded)
                    {
                        identityName = authResult.Principal.Identity.Name;
                    }
                }

                if (!authResult.Succeeded)
                {
                    _logger.LogDebug("Authenticating with Basic");
                    authResult = await authenticationService.AuthenticateAsync(context, "Basic");
                    if (authResult.Succeeded)
                    {
                        identityName = authResult.Principal.Identity.Name;
                        result.ClaimsPrincipal = authResult.Principal;
                    }
                }

                // If the authentication failed and we need to support challenging the users do it here.
                if (!authResult.Succeeded && supportChallenge && (openIdConnectEnabled || wsFedEnabled || saml2Enabled || negotiate) && !jwtIncluded)
                {
                    // Windows authentication wins over OpenID Connect, WS-Fed and SAML2. The
                    // scheme name is "Windows" under IIS and "Negotiate" otherwise.
                    if (negotiate)
                    {
                        if (IISUtils.RunningInIis())
                        {
                            await context.ChallengeAsync("Windows");
                        }
                        else
                        {
                            await context.ChallengeAsync("Negotiate");
                        }

                        return new AuthResult()
                        {
                            Challenge = true
                        };
                    }
                    else
                    {
                        // With no scheme named, the challenge goes to the app's configured default
                        // challenge scheme.
                        await context.ChallengeAsync();

                        return new AuthResult()
                        {
                            Challenge = true
                        };
                    }
                }

                // The certificate step runs only after the challenge decision. A request that was
                // challenged returns before reaching it.
                if (!authResult.Succeeded & certificate)
                {
                    _logger.LogDebug("Authenticating with Certificate");
                    authResult = await authenticationService.AuthenticateAsync(context, "Certificate");
                    if (authResult.Succeeded)
                    {
                        identityName = authResult.Principal.Identity.Name;
                    }
                }

                if (!authResult.Succeeded)
                {
                    _logger.LogInformation("Authentication failed. Returning 401.");
                    // The response status is set but the body is left alone; the caller sees
                    // Success false.
                    context.Response.StatusCode = 401;
                    return new AuthResult();
                }

                // A null roles list skips the check, but an empty list always yields 403 because
                // Any finds nothing. For example, roles ["Admin","Operator"] passes a principal in
                // Operator only.
                if (roles != null && !roles.Any(m => authResult.Principal.IsInRole(m)))
                {
                    _logger.LogInformation($"Principal is not part of role: {string.Join(", ", roles)}. Returning 403.");
                    context.Response.StatusCode = 403;
                    return new AuthResult();
                }
            }
            else
            {
                // set some defaults from the user
                identityName = context.User.Identity.Name;
                // Here the principal already on context.User is used as is, and
                // result.ClaimsPrincipal is not set.
                if (roles != null && !roles.Any(m => context.User.IsInRole(m)))
                {
                    _logger.LogInformation($"Principal is not part of role: {string.Join(", ", roles)}. Returning 403.");
                    context.Response.StatusCode = 403;
                    return new AuthResult();
                }
            }

            // Reached only when a principal exists and any required role matched.
            result.Success = true;

            // If an identity doesn't exist for this user, create one now.
            result.Identity = database!.Identities.ToList().FirstOrDefault(m => m.Name.EqualsIgnoreCase(identityName));
            if (result.Identity == null)
            {
                result.Identity = new Identity
                {
                    Name = identityName,
                    Source = IdentitySource.Local
                };

                database.Identities.Insert(result.Identity);
                // The event fires only for newly inserted identities, after the insert, so
                // handlers can find the record.
                jobService!.TriggerEvent(EventType.IdentityCreated, result.Identity, "User", false);
            }

            _logger.LogDebug("Successful authentication.");

            return result;
        }

    }
}
