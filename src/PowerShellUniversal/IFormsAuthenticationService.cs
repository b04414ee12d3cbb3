using System.Security.Claims;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    /// <summary>
    /// Authenticates provided credentials against the active forms authentication provider.
    /// </summary>
    public interface IFormsAuthenticationService
    {
        /// <summary>
        /// Authenticates the supplied credential with the currently configured forms authentication module.
        /// </summary>
        Task<Security.AuthenticationResult> AuthenticateAsync(Credential credential);

        /// <summary>
        /// Authorizes an authentication result with the currently configured forms authentication module.
        /// </summary>
        Task<ClaimsPrincipal> Authorize(Security.AuthenticationResult result);
    }
}
