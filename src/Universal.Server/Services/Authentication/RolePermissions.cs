using System.Security.Claims;

namespace Universal.Server.Services.Authentication;

public static class RolePermissions
{
    /// <summary>
    /// Keys use the default string comparer, so role names are case-sensitive: "reader" does not
    /// match "Reader".
    /// </summary>
    private static Dictionary<string, List<string>> _roles;

    static RolePermissions()
    {
        _roles = new Dictionary<string, List<string>>();
        // No access is given here, so the Administrator entry is the bare "*".
        AddDefaultPermission("Administrator", "*");
        // Operator
        AddDefaultPermission("Operator", "apis", "*");
        AddDefaultPermission("Operator", "apps", "*");
        AddDefaultPermission("Operator", "automation", "*");
        AddDefaultPermission("Operator", "portal", "*");
        AddDefaultPermission("Operator", "platform", "*");
        // Executor
        AddDefaultPermission("Execute", "apis", "read");
        AddDefaultPermission("Execute", "apps", "read");
        AddDefaultPermission("Execute", "portal", "read");
        AddDefaultPermission("Execute", "automation", "read");
        AddDefaultPermission("Execute", "apis", "execute");
        AddDefaultPermission("Execute", "apps", "execute");
        AddDefaultPermission("Execute", "automation", "execute");
        // Reader
        AddDefaultPermission("Reader", "apis", "read");
        AddDefaultPermission("Reader", "apps", "read");
        AddDefaultPermission("Reader", "automation", "read");
        AddDefaultPermission("Reader", "portal", "read");
    }

    public static IEnumerable<string>? GetPermissions(string role)
    {
        // An unknown role gives null rather than an empty list, and a known role returns the
        // stored list itself.
        if (!_roles.TryGetValue(role, out var permissions))
            return null;

        return permissions;
    }

    public static bool IsDefaultRole(string? role) => role != null && _roles.ContainsKey(role);

    private static void AddDefaultPermission(string role, string resource, string? access = null)
    {
        if (!_roles.ContainsKey(role))
            _roles.Add(role, new List<string>());

        // The role's list is created on first use, and a repeated resource and access pair is
        // appended again rather than merged.
        _roles[role].Add(access != null ? $"{resource}/{access}" : resource ?? "");
    }
}
