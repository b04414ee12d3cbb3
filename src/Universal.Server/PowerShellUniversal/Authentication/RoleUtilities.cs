/*
 * Reports whether any given role name matches one of the built-in names Administrator, Operator,
 * Reader or Execute; Agent is not among them.
 */
using System.Collections.Generic;
using System.Linq;

namespace PowerShellUniversal.Authentication;

public static class RoleUtilities
{
    public static bool HasBuiltInRole(IEnumerable<string>? roles)
    {
        // A null sequence counts as having no built-in role.
        if (roles == null)
        {
            return false;
        }
        
        return roles.Any(role => role.EqualsIgnoreCase("Administrator") ||
                                 role.EqualsIgnoreCase("Operator") ||
                                 role.EqualsIgnoreCase("Reader") ||
                                 role.EqualsIgnoreCase("Execute"));
    }
}
