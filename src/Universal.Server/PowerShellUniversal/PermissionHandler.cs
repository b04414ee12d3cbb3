/*
 * Decides whether a principal holds a permission by matching the permission against the
 * principal's PSUPermission claims, using each claim value as a regular expression. For
 * authentication types that the auth method cache marks for transformation, claims are evaluated
 * first unless the principal already carries claims from the identity issuer.
 * HandleRequirementAsync runs this check for each PermissionRequirement and marks the requirement
 * met on success.
 */
using System;
using System.Text.RegularExpressions;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using PowerShellUniversal.Services;

namespace PowerShellUniversal
{
    [PowerShellUniversal.Service(typeof(PowerShellUniversal.Services.IPermissionHandler), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Transient, false)]
    public class PermissionHandler : AuthorizationHandler<PermissionRequirement>, PowerShellUniversal.Services.IPermissionHandler
    {
        private IClaimsEvaluator _claimsEvaluator;
        private IAuthMethodCache _authMethodCache;
        public PermissionHandler(IClaimsEvaluator claimsEvaluator, IAuthMethodCache authMethodCache)
        {
            _claimsEvaluator = claimsEvaluator;
            _authMethodCache = authMethodCache;
        }

        public async Task<bool> IsAuthorized(ClaimsPrincipal claimsPrincipal, string? permission, object? resource)
        {
            // A null permission means nothing is required, so the check passes even for a
            // principal with no identity.
            if (permission == null)
            {
                return true;
            }

            if (claimsPrincipal.Identity == null)
            {
                return false;
            }

            // If the authentication method is windows, evaluate claims from the db.
            if (_authMethodCache.ShouldTransformPrincipal(claimsPrincipal.Identity?.AuthenticationType))
            {
                if (!claimsPrincipal.Claims.Any(m => m.Issuer.Equals("https://www.identity-issuer.example")))
                {
                    // The evaluated principal is used only for this check; context.User is left as
                    // it was.
                    claimsPrincipal = await _claimsEvaluator.EvaluateAsync(claimsPrincipal, null, true, null);
                }
            }

            // Regex.IsMatch finds the pattern anywhere in the permission string. A claim value of
            // ".*" grants every permission, and a value of "identities" matches
            // security.identities/read.
            return claimsPrincipal.HasClaim(x => x.Type == "PSUPermission" && Regex.IsMatch(permission, x.Value));
        }

        protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, PermissionRequirement requirement)
        {
            var result = await IsAuthorized(context.User, requirement.Permission, context.Resource);

            if (result)
            {
                // A false result does not call Fail, so the requirement stays unmet unless another
                // handler succeeds it.
                context.Succeed(requirement);
            }
        }
    }
}
