/*
 * Carries an authentication outcome: success and challenge flags, the identity, claims principal,
 * scheme name and bearer token, all starting unset.
 */
using System.Security.Claims;

namespace PowerShellUniversal.Interfaces
{
    public class AuthResult
    {
        public Identity Identity { get; set; }

        public bool Success { get; set; }

        public bool Challenge {get;set;}

        public ClaimsPrincipal ClaimsPrincipal { get; set; }

        public string AuthenticationScheme { get; set; }

        public string BearerToken { get; set; }
    }
}
