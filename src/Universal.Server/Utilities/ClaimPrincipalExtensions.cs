using System.Linq;
using System.Security.Claims;
using PowerShellUniversal;
using PsuSecurity = PowerShellUniversal.Security;

namespace Universal.Server.Utilities;

/// <summary>
/// Helpers for converting the ASP.NET <see cref="ClaimsPrincipal"/> into
/// the proto-serializable <see cref="PsuSecurity.ClaimsPrincipal"/>.
/// </summary>
public static class ClaimPrincipalExtensions
{
    /// <summary>
    /// Render a <see cref="ClaimsPrincipal"/> as the wire-friendly form, including
    /// every claim and each claim's <c>Properties</c> bag. The identity name is taken from
    /// <c>preferred_username</c> or the NameIdentifier claim when the primary identity name isn't set.
    /// </summary>
    public static PsuSecurity.ClaimsPrincipal ToSerializableClaimPrincipal(this ClaimsPrincipal claimsPrincipal)
    {
        var princ = new PsuSecurity.ClaimsPrincipal();

        princ.Identity.Name = claimsPrincipal.Identity?.Name;

        // Each fallback runs only while the name is still null or empty, so an earlier non-empty
        // source always wins.
        if (string.IsNullOrEmpty(princ.Identity.Name))
        {
            princ.Identity.Name = claimsPrincipal.FindFirstValue("preferred_username");
        }

        if (string.IsNullOrEmpty(princ.Identity.Name))
        {
            princ.Identity.Name = claimsPrincipal.FindFirstValue(ClaimTypes.NameIdentifier);
        }

        // ClaimsPrincipal.Claims yields the claims of every identity, not only the primary one.
        foreach (var claim in claimsPrincipal.Claims)
        {
            var serializedClaim = new PsuSecurity.Claim
            {
                Issuer = claim.Issuer,
                Type = claim.Type,
                Value = claim.Value,
                ValueType = claim.ValueType,
            };

            // Properties are copied key by key so claim metadata survives the trip between
            // services.
            foreach (var prop in claim.Properties)
            {
                serializedClaim.Properties.Add(prop.Key, prop.Value);
            }

            princ.Claims.Add(serializedClaim);
        }

        return princ;
    }
}
