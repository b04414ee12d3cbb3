using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using System.Threading.Tasks;

namespace PowerShellUniversal.Interfaces
{
    /// <summary>
    /// Authentication hook run after a scheme has produced an identity.
    /// </summary>
    public interface IDaldevelAuthenticationMethod
    {
        /// <summary>
        /// Validates the supplied identity and updates it with any local roles and licensing to create a serializable CurrentUser.
        /// </summary>
        /// <param name="claimsPrincipal">ClaimsPrincipal to update with additional claims and authorization.</param>
        /// <param name="httpContext">HttpContext of the current request.</param>
        Task<ClaimsPrincipal> ValidateAndUpdateIdentityAsync(ClaimsPrincipal claimsPrincipal, HttpContext httpContext);

        /// <summary>
        /// Reloads all licenses and re-caches the Identity under the specified scheme name.
        /// </summary>
        Task ReloadLicensesAndCacheIdentityAsync(ClaimsPrincipal claimsPrincipal, HttpContext httpContext, AuthenticationProperties authenticationProperties);
    }
}
