using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using UniversalAutomation.Common;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;

namespace PowerShellUniversal.Authentication;

/// <summary>
/// This is the result content for Integrated Auth.
/// </summary>
public class IntegratedResultContent : ResultContext<IntegratedOptions>
{
    private SecurityContext securityContext;

    /// <summary>
    /// The constructor
    /// </summary>
    /// <param name="securityContext"></param>
    /// <param name="context"></param>
    /// <param name="scheme"></param>
    /// <param name="options"></param>
    public IntegratedResultContent(SecurityContext securityContext, HttpContext context, AuthenticationScheme scheme, IntegratedOptions options) : base(context, scheme, options)
    {
        this.securityContext = securityContext;
    }
    
    /// <summary>
    /// This method will build the ClaimsPrincipal for the user.
    /// </summary>
    public void BuildPrincipal()
    {
        // Both name claims come from the identity name, so the security context must carry a
        // non-null Identity.
        var claims = new List<Claim>
        {
            new Claim(ClaimTypes.Name, securityContext.Identity.Name),
            new Claim(ClaimTypes.NameIdentifier, securityContext.Identity.Name)
        };

        if (securityContext.Roles is not null)
        {
            // This URI is the value of ClaimTypes.Role, which ClaimsIdentity uses by default as
            // its role claim type, so IsInRole sees these roles.
            claims.AddRange(securityContext.Roles.Select(r => new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", r)));
        }

        if (securityContext.Permissions is not null)
        {
            claims.AddRange(securityContext.Permissions.Select(r => new Claim("PSUPermission", r)));
        }

        // A non-empty authentication type makes the identity report IsAuthenticated as true.
        this.Principal = new ClaimsPrincipal(new ClaimsIdentity(claims, "PSU"));

        // Success reads Principal, so Principal must be assigned first.
        Success();
    }
}
