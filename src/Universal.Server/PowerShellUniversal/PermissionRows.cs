using System.Collections.Generic;
using PowerShellUniversal.Authentication;

namespace PowerShellUniversal;

/// <summary>
/// Identifies where permission data originated from.
/// </summary>
public enum PermissionSourceKind
{
    /// <summary>
    /// Permission stored in the Universal database.
    /// </summary>
    Database,

    /// <summary>
    /// Role originated from the standard roles.ps1 script.
    /// </summary>
    RolesScript,

    /// <summary>
    /// Role provided by or overridden by a module.
    /// </summary>
    Module,

    /// <summary>
    /// Role built into the platform.
    /// </summary>
    BuiltIn,
}

/// <summary>
/// Represents a normalized row used by the user interface.
/// </summary>
public sealed class PermissionRow : IModel
{
    /// <summary>
    /// Only database rows set this. Rows built from roles leave it at 0, so it does not tell role
    /// rows apart.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Gets an immutable identifier used by the UI to track grid items.
    /// </summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>
    /// Gets the assignee associated with the permission.
    /// </summary>
    public string Assignee { get; init; } = string.Empty;

    /// <summary>
    /// Gets the permission identifier.
    /// </summary>
    public string Identifier { get; init; } = string.Empty;

    /// <summary>
    /// Gets a friendly description of the source.
    /// </summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>
    /// Gets the kind of source.
    /// </summary>
    public PermissionSourceKind Kind { get; init; }

    /// <summary>
    /// Gets the backing permission, when available.
    /// </summary>
    public Permission? Permission { get; init; }

    /// <summary>
    /// Gets the module name for software-provided roles.
    /// </summary>
    public string? Module { get; init; }

    /// <summary>
    /// Gets the role represented by the row when the permission originated from a role.
    /// </summary>
    public Role? Role { get; init; }

    /// <summary>
    /// Gets a value indicating whether the backing permission source is a role.
    /// </summary>
    public bool IsRolePermission => Role is not null;

    /// <summary>
    /// Gets a value indicating whether remove actions should be available for the row.
    /// </summary>
    public bool CanRemoveFromRole => Kind == PermissionSourceKind.RolesScript
        && Role is not null && !Role.ReadOnly && !Role.BuiltIn;
}

/// <summary>
/// Provides builders and query helpers for permission rows.
/// </summary>
public static class PermissionRows
{
    /// <summary>
    /// File name used by standard roles scripts.
    /// </summary>
    public const string RolesScriptName = "roles.ps1";

    /// <summary>
    /// Builds UI rows from database permissions and role definitions.
    /// </summary>
    /// <param name="permissions">Database permissions.</param>
    /// <param name="roles">Discovered role definitions.</param>
    /// <param name="includeBuiltInRoles">Whether built-in roles should be included.</param>
    /// <param name="label">Callback that turns a source kind into display text.</param>
    /// <returns>A materialized collection of rows.</returns>
    public static IReadOnlyList<PermissionRow> Build(
        IEnumerable<Permission> permissions,
        IEnumerable<Role> roles,
        bool includeBuiltInRoles,
        Func<PermissionSourceKind, string> label)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(roles);
        ArgumentNullException.ThrowIfNull(label);

        var rows = new List<PermissionRow>();

        // Built-in database grants are left out. Ordering by Id keeps database rows in a stable
        // order when no sort is applied.
        foreach (var permission in permissions.Where(x => !x.BuiltIn).OrderBy(x => x.Id))
        {
            rows.Add(new PermissionRow
            {
                Id = permission.Id,
                Key = $"database:{permission.Id}",
                Assignee = permission.Identity?.Name ?? permission.Role ?? string.Empty,
                Identifier = permission.Identifier ?? string.Empty,
                Kind = PermissionSourceKind.Database,
                Source = label(PermissionSourceKind.Database),
                Permission = permission
            });
        }

        // Roles without a name are skipped. Role rows follow the database rows, sorted by name
        // ignoring case.
        foreach (var role in roles.Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (role.BuiltIn && !includeBuiltInRoles)
            {
                continue;
            }

            // An explicit Module wins over SourceModule. If both are blank, the role counts as
            // coming from the roles script.
            var moduleName = string.IsNullOrWhiteSpace(role.Module) ? role.SourceModule : role.Module;

            // BuiltIn is checked first, so a built-in role is never labelled Module, even when it
            // names a module.
            var kind = role.BuiltIn
                ? PermissionSourceKind.BuiltIn
                : string.IsNullOrWhiteSpace(moduleName) ? PermissionSourceKind.RolesScript : PermissionSourceKind.Module;

            // Only built-in roles get their permissions from RolePermissions. For other roles this
            // part is empty.
            IEnumerable<string> source = role.BuiltIn is true
                ? RolePermissions.GetPermissions(role.Name) ?? Array.Empty<string>()
                : Array.Empty<string>();

            // The built-in Agent role ignores its own Permissions list and uses only the
            // RolePermissions set. Other roles add their list to the set.
            var roleSource = source.Concat(role.BuiltIn && string.Equals(role.Name, "Agent", StringComparison.OrdinalIgnoreCase)
                ? new List<string>()
                : (role.Permissions ?? new List<string>()));

            // Blank entries are dropped. Duplicates are removed by exact case, so "Read" and
            // "read" both become rows.
            foreach (var permission in roleSource
                         .Where(x => !string.IsNullOrWhiteSpace(x))
                         .Distinct(StringComparer.Ordinal))
            {
                rows.Add(new PermissionRow
                {
                    Key = $"role:{role.Name}:{permission}",
                    Assignee = role.Name ?? string.Empty,
                    Identifier = permission,
                    Kind = kind,
                    Module = kind == PermissionSourceKind.Module ? moduleName : null,
                    Source = kind == PermissionSourceKind.Module
                        ? moduleName ?? label(kind)
                        : label(kind),
                    Role = role
                });
            }
        }

        return rows;
    }

    /// <summary>
    /// Applies searching, sorting, and paging to an already materialized row collection.
    /// </summary>
    /// <param name="rows">Rows to query.</param>
    /// <param name="model">Table query model.</param>
    /// <returns>A query result containing filtered rows and the total count.</returns>
    public static QueryResult<PermissionRow> Query(IEnumerable<PermissionRow> rows, TableQueryModel model)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(model);

        IEnumerable<PermissionRow> filtered = rows;

        // Search text that is whitespace only means no filter. Otherwise a row matches when the
        // text appears in its assignee, identifier or source, ignoring case.
        if (!string.IsNullOrWhiteSpace(model.SearchText))
        {
            filtered = filtered.Where(x =>
                x.Assignee.Contains(model.SearchText, StringComparison.OrdinalIgnoreCase) ||
                x.Identifier.Contains(model.SearchText, StringComparison.OrdinalIgnoreCase) ||
                x.Source.Contains(model.SearchText, StringComparison.OrdinalIgnoreCase));
        }

        // Materialized before paging so the total counts every filtered row, not just the current
        // page.
        var materialized = filtered.ToList();
        var total = materialized.Count;

        IOrderedEnumerable<PermissionRow>? orderedQuery = null;

        // Sort models apply in Priority order. The first becomes the primary key and later ones
        // break ties. Fields other than Assignee, Identifier and Source are ignored.
        foreach (var sortModel in model.SortModel
                     .Where(x => x.Direction != OrderDirection.None)
                     .OrderBy(x => x.Priority))
        {
            Func<PermissionRow, string>? selector = sortModel.FieldName switch
            {
                nameof(PermissionRow.Assignee) => x => x.Assignee,
                nameof(PermissionRow.Identifier) => x => x.Identifier,
                nameof(PermissionRow.Source) => x => x.Source,
                _ => null
            };

            if (selector is null)
            {
                continue;
            }

            var descending = sortModel.Direction == OrderDirection.Descending;

            orderedQuery = orderedQuery is null
                ? descending
                    ? materialized.OrderByDescending(selector, StringComparer.OrdinalIgnoreCase)
                    : materialized.OrderBy(selector, StringComparer.OrdinalIgnoreCase)
                : descending
                    ? orderedQuery.ThenByDescending(selector, StringComparer.OrdinalIgnoreCase)
                    : orderedQuery.ThenBy(selector, StringComparer.OrdinalIgnoreCase);
        }

        // PageSize 0 or less returns every row in one page. For example, PageSize 10 and PageIndex
        // 2 skip 20 rows and take up to 10. A negative PageIndex counts as 0.
        var pageSize = model.PageSize > 0 ? model.PageSize : materialized.Count;

        return new QueryResult<PermissionRow>
        {
            Items = (orderedQuery ?? materialized.AsEnumerable())
                .Skip(pageSize * Math.Max(model.PageIndex, 0))
                .Take(pageSize)
                .ToList(),
            TotalCount = total
        };
    }
}
