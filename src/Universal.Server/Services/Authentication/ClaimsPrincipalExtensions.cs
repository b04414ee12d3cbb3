/*
 * Returns a copy of a principal with one PSUPermission string claim added per permission, keeping
 * the original claims and the name and role claim types.
 */
using System.Security.Claims;

namespace Universal.Server.Services.Authentication;

public static class ClaimsPrincipalExtensions
{
    const string Issuer = "https://www.issuer.example";

    public static ClaimsPrincipal AddPermissions(this ClaimsPrincipal claimsPrincipal, IEnumerable<string> permissions)
    {
        // Null permissions return the same principal untouched, but an empty list still produces a
        // new copy.
        if (permissions == null) return claimsPrincipal;

        if (claimsPrincipal.Identity is not ClaimsIdentity claimsIdentity) throw new ArgumentException("Invalid claim identity");

        var newIdentity = new ClaimsIdentity(
            claimsIdentity.Claims,
            claimsIdentity.AuthenticationType,
            claimsIdentity.NameClaimType,
            claimsIdentity.RoleClaimType);

        foreach (var permission in permissions)
        {
            newIdentity.AddClaim(new Claim("PSUPermission",
                                       permission,
                                       "http://www.w3.org/2001/XMLSchema#string",
                                       Issuer));
        }

        // Only the primary identity is carried into the new principal.
        return new ClaimsPrincipal(newIdentity);
    }
}
