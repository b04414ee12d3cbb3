/*
 * Permission checks in two forms: asynchronous against a ClaimsPrincipal and a resource, or
 * synchronous against an identity name and a permission list.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

namespace PowerShellUniversal.Services
{
    public interface IPermissionHandler
    {
        Task<bool> IsAuthorized(ClaimsPrincipal claimsPrincipal, string permissions, object resource);
        bool IsAuthorized(string identity, IEnumerable<string> permissions, string permission);
    }
}
