using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace PowerShellUniversal
{
    /// <summary>
    /// Describes the cache for storing resolved identities for Integrated Authentication. This cache
    /// reduces the number of database calls to fetch identity data and allows for faster group resolution.
    /// </summary>
    public interface IIntegratedAuthCache
    {
        /// <summary>
        /// Generates a new security context from an existing context and loads the details from it
        /// </summary>
        SecurityContext CreateContext(SecurityContext securityContext);
        
        /// <summary>
        /// Generates a new cache given a list of claims. Use this for UserSessions and LDAP authentication.
        /// </summary>
        SecurityContext CreateContext(System.Security.Claims.ClaimsPrincipal claimsPrincipal);

        /// <summary>
        /// Generates a new security context and loads data from a claims principal and matching identity. Use this
        /// for Windows Authentication
        /// </summary>
        SecurityContext CreateContext(Identity identity, System.Security.Claims.ClaimsPrincipal claimsPrincipal, IEnumerable<string> additionalRoles = null);

        /// <summary>
        /// Generates a new security context given an identity and a list of roles and permissions
        /// </summary>
        /// <param name="delegationRoles">Resolved delegation roles for this identity.</param>
        SecurityContext CreateContext(Identity identity, IEnumerable<string> roles, IEnumerable<string> permissions, IEnumerable<string> delegationRoles = null);

        /// <summary>
        /// Creates a new security context and sets it as the current AsyncLocal in the cache so calls can use the cache directly
        /// as identities might not flow into powershell script results
        /// </summary>
        SecurityContextScope CreateContextScope(SecurityContext securityContext);

        /// <summary>
        /// Creates a new security context and sets it as the current AsyncLocal in the cache so calls can use the cache directly
        /// as identities might not flow into powershell script results
        /// </summary>
        SecurityContextScope CreateContextScope(System.Security.Claims.ClaimsPrincipal claimsPrincipal);

        /// <summary>
        /// Creates a new security context and sets it as the current AsyncLocal in the cache so calls can use the cache directly
        /// as identities might not flow into powershell script results
        /// </summary>
        SecurityContextScope CreateContextScope(Identity identity, IEnumerable<string> roles, IEnumerable<string> permissions);

        /// <summary>
        /// Gets the security context by the given id. Returns null if the id doesn't exist.
        /// </summary>
        SecurityContext Get(System.Guid id);

        /// <summary>
        /// Removes a context from the cache.
        /// </summary>
        void Remove(System.Guid id);
    }
}
