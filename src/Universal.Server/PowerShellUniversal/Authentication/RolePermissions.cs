/*
 * Holds a case-insensitive table of default roles, each mapped to "resource/access" permission
 * strings built once in the static constructor, and turns a role's permissions into identifier
 * patterns. GetPermissionPatterns merges the defaults with the role's stored permissions from the
 * database and converts each through Permission.GetRegexIdentifier. It then appends the identifier
 * regexes of the Permission rows stored for that role. A built-in Agent role skips both database
 * sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using PowerShellUniversal.Services;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal.Authentication;

public static class RolePermissions
{
    /// <summary>
    /// Keys compare case-insensitively, so "reader" and "Reader" reach the same list; entries are
    /// added only during static construction.
    /// </summary>
    private static readonly Dictionary<string, List<string>> _roles = new(StringComparer.OrdinalIgnoreCase);

    static RolePermissions()
    {
        // With no access part the entry is the bare resource, so Administrator holds just "*".
        AddDefaultPermission("Administrator", "*");
        // Agent gets an empty list, so it counts as a default role but contributes no default
        // permissions.
        AddDefaultRole("Agent");
        AddDefaultPermission("Operator", "apis", "*");
        AddDefaultPermission("Operator", "apps", "*");
        AddDefaultPermission("Operator", "automation", "*");
        AddDefaultPermission("Operator", "portal", "*");
        AddDefaultPermission("Operator", "platform", "*");
        AddDefaultPermission("Operator", ".*", "view");
        AddDefaultPermission("Execute", "apis", "read");
        AddDefaultPermission("Execute", "apps", "read");
        AddDefaultPermission("Execute", "portal", "read");
        AddDefaultPermission("Execute", "automation", "read");
        AddDefaultPermission("Execute", ".*", "view");
        AddDefaultPermission("Execute", "apis", "execute");
        AddDefaultPermission("Execute", "apps", "execute");
        AddDefaultPermission("Execute", "automation", "execute");
        AddDefaultPermission("Reader", "apis", "read");
        AddDefaultPermission("Reader", "apps", "read");
        AddDefaultPermission("Reader", "automation", "read");
        AddDefaultPermission("Reader", "portal", "read");
        AddDefaultPermission("Reader", ".*", "view");
    }
    
    public static IEnumerable<string> GetPermissions(string? role)
    {
        if (string.IsNullOrEmpty(role))
        {
            return Array.Empty<string>();
        }

        // An unknown role yields null here rather than an empty sequence; GetPermissionPatterns
        // coalesces it.
        return _roles.GetValueOrDefault(role);
    }

    /// <summary>
    /// As an iterator, nothing runs, including the null checks, until the result is first
    /// enumerated.
    /// </summary>
    public static IEnumerable<string> GetPermissionPatterns(string? role, IDatabase database, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(logger);

        var roleEntity = database.GetTable<Role>().GetByName(role);
        // Only the built-in Agent entity counts; a non-built-in role named Agent is treated like
        // any other.
        var isAgentRole = (roleEntity?.BuiltIn ?? false) &&
                          string.Equals(roleEntity!.Name, "Agent", StringComparison.OrdinalIgnoreCase);

        var permissions = GetPermissions(role)
                          ?? Array.Empty<string>();

        var allPermissions = permissions.Concat(isAgentRole
            ? Array.Empty<string>()
            : roleEntity?.Permissions ?? new List<string>());

        foreach (var permission in allPermissions)
        {
            // Permissions whose conversion gives null are dropped without a log entry.
            var regex = Permission.GetRegexIdentifier(permission);

            if (regex is not null)
            {
                yield return regex;
            }
        }

        if (isAgentRole)
        {
            yield break;
        }

        // Looks up by the stored role name when the entity exists, otherwise by the name passed
        // in.
        foreach (var customPermission in database.GetTable<Permission>().GetByRole(roleEntity?.Name ?? role!))
        {
            var identifierRegex = customPermission.IdentifierRegex;

            // Blank identifiers are logged and skipped instead of being yielded.
            if (string.IsNullOrWhiteSpace(identifierRegex))
            {
                logger.LogWarning("Role {RoleName} contains an empty permission identifier.", role);
                continue;
            }

            yield return identifierRegex;
        }
    }

    public static bool IsDefaultRole(string role) => role != null && _roles.ContainsKey(role);

    static void AddDefaultPermission(string role, string resource, string? access = null)
    {
        AddDefaultRole(role);
        _roles[role].Add(access is null ? resource ?? "" : resource + "/" + access);
    }

    static void AddDefaultRole(string role)
    {
        if (!_roles.ContainsKey(role))
        {
            _roles.Add(role, new List<string>());
        }
    }
}
