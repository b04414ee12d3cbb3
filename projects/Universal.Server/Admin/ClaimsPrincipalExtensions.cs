using System.Security.Claims;

namespace UniversalAutomation;

/// <summary>
/// Role lookups on a signed-in principal, as the admin services call them.
/// </summary>
public static class ClaimsPrincipalExtensions
{
    /// <summary>
    /// The roles of every identity of the principal, each read from that identity's own role claim
    /// type (the type IsInRole checks), without repeats.
    /// </summary>
    public static IEnumerable<string> GetRoles(this ClaimsPrincipal principal)
    {
        ArgumentNullException.ThrowIfNull(principal);
        return principal.Identities
            .SelectMany(identity => identity.FindAll(identity.RoleClaimType))
            .Select(claim => claim.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }
}
