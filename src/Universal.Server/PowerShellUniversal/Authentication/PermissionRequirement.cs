/*
 * Carries the permission string that PermissionHandler checks for the user.
 */
using Microsoft.AspNetCore.Authorization;

namespace PowerShellUniversal.Authentication;

public class PermissionRequirement : IAuthorizationRequirement
{
    public PermissionRequirement(string permission)
    {
        Permission = permission;
    }
    
    public string Permission { get; }
}
