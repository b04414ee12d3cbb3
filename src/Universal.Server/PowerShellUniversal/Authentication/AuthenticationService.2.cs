/*
 * Holds the current user principal and raises UserChanged with the stored value each time
 * CurrentUser is assigned.
 */
using System;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace PowerShellUniversal.Authentication
{
    public class AuthenticationService
    {
        public event Action<ClaimsPrincipal>? UserChanged;

        ClaimsPrincipal? _currentUser;

        public ClaimsPrincipal CurrentUser 
        {
            get
            {
                // Until a user is set, each read returns a fresh empty principal with no
                // identities rather than null.
                return _currentUser ?? new ClaimsPrincipal(); 

            }
            set 
            { 
                _currentUser = value;
                UserChanged?.Invoke(_currentUser);
            }
        }   
    }
}
