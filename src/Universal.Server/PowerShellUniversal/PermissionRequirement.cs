/*
 * Carries the permission string that PermissionHandler checks against a principal's PSUPermission
 * claims.
 */
using Microsoft.AspNetCore.Authorization;

namespace PowerShellUniversal
{
    public class PermissionRequirement : IAuthorizationRequirement
    {
        public PermissionRequirement(string permission)
        {
            Permission = permission;
        }

        public string Permission { get; }
    }
}
