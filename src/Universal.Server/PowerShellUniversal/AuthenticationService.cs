/*
 * Holds the signed-in principal in memory, raises UserChanged on every assignment, and returns an
 * empty principal while none is set.
 */
using System.Security.Claims;

namespace PowerShellUniversal
{
    public class AuthenticationService
    {
        private ClaimsPrincipal? currentUser;

        public event Action<ClaimsPrincipal>? UserChanged;

        public ClaimsPrincipal CurrentUser
        {
            get => currentUser ?? new ClaimsPrincipal();
            set
            {
                currentUser = value;
                UserChanged?.Invoke(currentUser);
            }
        }
    }
}
