/*
 * Stores the current user and raises UserChanged with it on each assignment; before any
 * assignment, every read returns a new, unstored empty ClaimsPrincipal.
 */
using System;
using System.Security.Claims;

namespace PowerShellUniversal.Authentication
{
    public class AuthenticationService
    {
        private ClaimsPrincipal? _currentUser;
        
        public event Action<ClaimsPrincipal>? UserChanged;
        
        public ClaimsPrincipal CurrentUser
        {
            get => _currentUser ?? new ClaimsPrincipal();
            set
            {
                _currentUser = value;
                UserChanged?.Invoke(_currentUser);
            }
        }
    }
}
