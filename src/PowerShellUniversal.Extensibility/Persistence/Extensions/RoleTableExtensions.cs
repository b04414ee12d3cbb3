/*
 * Resolves a role by name and lists the requested names that match no role; blank or null input
 * yields null or an empty array.
 */
namespace PowerShellUniversal.Extensibility.Persistence.Extensions;

public static class RoleTableExtensions
{
    public static Role? GetByName(this ITable<Role> table, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var roles = table.ToArray();

        // The built-in role that matches case-insensitively wins first, then an exact-case match,
        // then any case-insensitive match; with roles Admin (built-in) and admin, the name admin
        // returns Admin.
        return roles.FirstOrDefault(role => role.BuiltIn && string.Equals(role.Name, name, StringComparison.OrdinalIgnoreCase)) ??
               roles.FirstOrDefault(role => string.Equals(role.Name, name, StringComparison.Ordinal)) ??
               roles.FirstOrDefault(role => string.Equals(role.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public static string[] GetUnknownNames(this ITable<Role> table, IEnumerable<string> names)
    {
        if (names is null)
        {
            return [];
        }

        var knownNames = table.ToArray().Select(role => role.Name).OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Blank names are skipped, and names that differ only by case collapse to their first
        // spelling.
        return names
            .Where(name => !string.IsNullOrWhiteSpace(name) && !knownNames.Contains(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
