/*
 * Decides whether a caller holds a permission, working either from a plain list of permission
 * patterns or from a principal's "PSUPermission" claims, and serves as the ASP.NET Core handler
 * for PermissionRequirement. Both IsAuthorized overloads pass a null permission or a "(.*)" grant
 * at once. Otherwise they hash the pattern set into a key, ask the auth method cache, and only on
 * a miss match each pattern through PermissionPattern. Both true and false outcomes are cached per
 * key and permission. HandleRequirementAsync first checks that the feature owning the permission's
 * resource is not disabled.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Services;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PowerShellUniversal.Authentication;

[Service(typeof(IPermissionHandler), ServiceLifetime.Transient, false)]
public class PermissionHandler : AuthorizationHandler<PermissionRequirement>, IPermissionHandler
{
    public PermissionHandler(IClaimsEvaluator claimsEvaluator, IAuthMethodCache authMethodCache, IFeaturesService featuresService, ILogger<PermissionHandler> logger)
    {
        _claimsEvaluator = claimsEvaluator;
        _authMethodCache = authMethodCache;
        _featuresService = featuresService;
        _logger = logger;
    }

    public bool IsAuthorized(string identity, IEnumerable<string> permissions, string permission)
    {
        if (permission is null)
        {
            return true;
        }

        var authorizedPermissions = permissions.ToArray();
        // Only the exact literal "(.*)" counts as a full grant here; it is not matched as a regex.
        if (authorizedPermissions.Any(x => x == "(.*)"))
        {
            return true;
        }

        var permissionKey = GetPermissionCacheKey(authorizedPermissions);

        var cachedPermissionResult = _authMethodCache.GetPermissionResult(permissionKey, permission);
        if (cachedPermissionResult.HasValue)
        {
            return cachedPermissionResult.Value;
        }

        // Any stops at the first matching pattern. An empty pattern list yields false, and that
        // false is cached too.
        var isAuthorized = authorizedPermissions.Any(pattern => IsMatch(identity, permission, pattern));
        // The key ignores identity, which IsMatch uses only in log messages, so callers with the
        // same pattern set share cached results.
        _authMethodCache.CachePermissionResult(permissionKey, permission, isAuthorized);

        return isAuthorized;
    }

    public async Task<bool> IsAuthorized(ClaimsPrincipal claimsPrincipal, string permission, object resource)
    {
        if (permission is null)
        {
            return true;
        }

        // A principal without an identity is refused before the cache is consulted.
        if (claimsPrincipal.Identity is null)
        {
            return false;
        }

        if (claimsPrincipal.HasClaim("PSUPermission", "(.*)"))
        {
            return true;
        }

        if (_authMethodCache.ShouldTransformPrincipal(claimsPrincipal.Identity?.AuthenticationType))
        {
            // Evaluation is skipped when any claim already carries the evaluator's issuer, so
            // claims are not re-evaluated.
            if (!claimsPrincipal.Claims.Any(m => m.Issuer.Equals("https://www.claims-issuer.example")))
            {
                // Only the local variable is replaced; permissions below are read from the
                // evaluated principal.
                claimsPrincipal = await _claimsEvaluator.EvaluateAsync(claimsPrincipal, null, true);
            }
        }

        var authorizedPermissions = claimsPrincipal.Claims.Where(x => x.Type == "PSUPermission")
            .Select(x => x.Value)
            .ToArray();
        var permissionKey = GetPermissionCacheKey(authorizedPermissions);

        var cachedPermissionResult = _authMethodCache.GetPermissionResult(permissionKey, permission);
        if (cachedPermissionResult.HasValue)
        {
            return cachedPermissionResult.Value;
        }

        // A missing name falls back to "Unknown", which is used only for logging.
        var isAuthorized = authorizedPermissions.Any(pattern => IsMatch(claimsPrincipal.Identity.Name ?? "Unknown", permission, pattern));
        _authMethodCache.CachePermissionResult(permissionKey, permission, isAuthorized);

        return isAuthorized;
    }

    private bool IsMatch(string identity, string permission, string pattern)
    {
        // Blank patterns are refused before any regex work.
        if (string.IsNullOrWhiteSpace(pattern))
        {
            _logger.LogWarning("Ignoring empty permission pattern for identity {Identity}.", identity);
            return false;
        }

        // Invalid patterns and timeouts are reported through the callback and logged as separate
        // warnings.
        return PermissionPattern.IsMatch(permission, pattern, (invalidPattern, exception) =>
        {
            if (exception is RegexMatchTimeoutException)
            {
                _logger.LogWarning(exception, "Permission pattern {PermissionPattern} timed out for identity {Identity}.", invalidPattern, identity);
                return;
            }

            _logger.LogWarning(exception, "Ignoring invalid permission pattern {PermissionPattern} for identity {Identity}.", invalidPattern, identity);
        });
    }

    /// <summary>
    /// Duplicates and order do not change the key. For example, ["b","a","a"] becomes "a\nb", which
    /// SHA-256 turns into a 64-character hex string.
    /// </summary>
    private static string GetPermissionCacheKey(IEnumerable<string> permissions)
    {
        var canonicalPermissions = string.Join(
            '\n',
            permissions.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal));

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalPermissions)));
    }

    /// <summary>
    /// Fail is never called. A disabled feature or a denied permission just leaves the requirement
    /// unmet.
    /// </summary>
    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, PermissionRequirement requirement)
    {
        if (IsEnabled(requirement.Permission))
        {
            var isAuthorized = await IsAuthorized(context.User, requirement.Permission, context.Resource);
            if (isAuthorized)
            {
                context.Succeed(requirement);
            }
        }
    }

    private bool IsEnabled(string permission)
    {
        // The resource is the text before the first "/": "Apis/Read" gives "Apis", and a
        // permission without a slash is used whole.
        var resource = permission.Split("/")[0];
        var feature = _featuresService.GetFeatureByResource(resource);

        // Resources mapped to no feature are always treated as enabled.
        if (feature == Features.None)
        {
            return true;
        }

        return !_featuresService.IsFeatureDisabled(feature);
    }

    private IClaimsEvaluator _claimsEvaluator;
    private IAuthMethodCache _authMethodCache;
    private IFeaturesService _featuresService;
    private ILogger<PermissionHandler> _logger;
}
