/*
 * Looks up permissions by resource or by role. Resources starting with automation.scripts. are
 * matched through each permission's Identifier path instead of the Resource column, with
 * backslashes turned into forward slashes.
 */
using System.Linq;

namespace PowerShellUniversal.Extensibility.Persistence.Extensions;

public static class PermissionTableExtensions
{
    public static async Task<IEnumerable<Permission>> GetByResourceAsync(this ITable<Permission> table, string resource)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentException.ThrowIfNullOrWhiteSpace(resource);

        var normalizedResource = resource.Replace('\\', '/');

        const string scriptsPrefix = "automation.scripts.";

        if (!normalizedResource.StartsWith(scriptsPrefix, StringComparison.Ordinal))
        {
            return (await table.WhereAsync(permission => permission.Resource == resource).ConfigureAwait(false))
                .ToArray();
        }

        // The trailing slash stops resource automation.scripts.a from matching an identifier that
        // starts with automation.scripts.ab/.
        var identifierPrefix = normalizedResource + "/";

        var scriptPermissions = await table.WhereAsync(permission =>
            permission.Identifier != null &&
            permission.Identifier.Replace("\\", "/").StartsWith(identifierPrefix)).ConfigureAwait(false);

        // The prefix query is narrowed in memory to permissions whose GetResourceIdentifier equals
        // the normalized resource exactly.
        return scriptPermissions.ToEnumerable().Where(permission => permission.GetResourceIdentifier() == normalizedResource).ToArray();
    }

    public static IEnumerable<Permission> GetByRole(this ITable<Permission> table, string role)
    {
        if (string.IsNullOrWhiteSpace(role))
        {
            return [];
        }

        // Uppercasing both sides makes the match case-insensitive, and permissions with a null
        // Role never match.
        var normalizedRole = role.ToUpperInvariant();

        return table.Query(permission =>
            permission.Role != null &&
            permission.Role.ToUpper() == normalizedRole);
    }
}
