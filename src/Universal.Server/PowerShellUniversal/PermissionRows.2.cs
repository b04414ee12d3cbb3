/*
 * Flattens permissions stored in the database and permissions granted through roles into one list
 * of rows, then filters, sorts and pages that list for a table view. Build emits database rows
 * first, ordered by Id, then one row per distinct permission of each role, with roles ordered by
 * name case-insensitively. Query works on the rows Build returns: it searches, counts the matches
 * before paging, applies the sort model, then slices out one page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PowerShellUniversal.Authentication;

namespace PowerShellUniversal
{
    public sealed class PermissionRow : IModel
    {
        /// <summary>
        /// Role rows never set Id, so it stays 0 for them; Key is what separates the two origins:
        /// "database:{Id}" versus "role:{Name}:{permission}".
        /// </summary>
        public string Key { get; init; } = string.Empty;
        public long Id { get; set; }
        public Permission Permission { get; init; }
        public string Assignee { get; init; } = string.Empty;
        public string Identifier { get; init; } = string.Empty;
        public string Source { get; init; } = string.Empty;
        public Role Role { get; init; }
        public PermissionSourceKind Kind { get; init; }
        public string Module { get; init; }
        public bool IsRolePermission => Role is not null;
        /// <summary>
        /// True only for roles from the roles script that are neither read-only nor built-in; rows
        /// from module roles and built-in roles are never removable here.
        /// </summary>
        public bool CanRemoveFromRole => Kind == PermissionSourceKind.RolesScript && Role is { ReadOnly: false, BuiltIn: false };
    }

    public static class PermissionRows
    {
        public const string RolesScriptName = "roles.ps1";

        /// <summary>
        /// label turns a source kind into display text and is called once for every row that is
        /// built.
        /// </summary>
        public static IReadOnlyList<PermissionRow> Build(IEnumerable<Permission> permissions, IEnumerable<Role> roles, bool includeBuiltInRoles, Func<PermissionSourceKind, string> label)
        {
            ArgumentNullException.ThrowIfNull(permissions);
            ArgumentNullException.ThrowIfNull(roles);
            ArgumentNullException.ThrowIfNull(label);

            var rows = new List<PermissionRow>();
            var explicitPermissions = permissions.Where(m => !m.BuiltIn).OrderBy(m => m.Id);
            foreach (var permission in explicitPermissions)
            {
                // Assignee prefers the identity name, then the role named on the permission, and
                // is never null, so the Contains calls in Query can't fail on it.
                rows.Add(new PermissionRow
                {
                    Key = $"database:{permission.Id}",
                    Id = permission.Id,
                    Permission = permission,
                    Assignee = permission.Identity?.Name ?? permission.Role ?? string.Empty,
                    Identifier = permission.Identifier ?? string.Empty,
                    Kind = PermissionSourceKind.Database,
                    Source = label(PermissionSourceKind.Database)
                });
            }

            // Roles with blank names are dropped before sorting.
            foreach (var role in roles.Where(m => !string.IsNullOrWhiteSpace(m.Name)).OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (role.BuiltIn && !includeBuiltInRoles)
                    continue;

                var moduleName = string.IsNullOrWhiteSpace(role.Module) ? role.SourceModule : role.Module;
                // Built-in wins first; otherwise a role with no module is RolesScript. For
                // example, a non-built-in role whose SourceModule is "X" becomes Module, with
                // Source "X".
                var kind = role.BuiltIn ? PermissionSourceKind.BuiltIn : string.IsNullOrWhiteSpace(moduleName) ? PermissionSourceKind.RolesScript : PermissionSourceKind.Module;
                // Built-in roles start from their default permissions, looked up by name; a
                // missing entry gives none.
                var defaults = role.BuiltIn ? RolePermissions.GetPermissions(role.Name) ?? Array.Empty<string>() : Array.Empty<string>();
                // The built-in Agent role ignores its stored Permissions list and shows only its
                // defaults.
                var explicitRolePermissions = role.BuiltIn && string.Equals(role.Name, "Agent", StringComparison.OrdinalIgnoreCase)
                    ? new List<string>()
                    : role.Permissions ?? new List<string>();
                // Blank entries are removed and duplicates are collapsed case-sensitively, e.g.
                // defaults ["a"] plus explicit ["a","A"] yield "a" and "A".
                var effectivePermissions = defaults.Concat(explicitRolePermissions)
                    .Where(m => !string.IsNullOrWhiteSpace(m))
                    .Distinct(StringComparer.Ordinal);
                foreach (var permission in effectivePermissions)
                {
                    rows.Add(new PermissionRow
                    {
                        Key = $"role:{role.Name}:{permission}",
                        Role = role,
                        Assignee = role.Name ?? string.Empty,
                        Identifier = permission,
                        Kind = kind,
                        Source = kind == PermissionSourceKind.Module ? moduleName ?? label(kind) : label(kind),
                        Module = kind == PermissionSourceKind.Module ? moduleName : null
                    });
                }
            }

            return rows;
        }

        public static QueryResult<PermissionRow> Query(IEnumerable<PermissionRow> rows, TableQueryModel model)
        {
            ArgumentNullException.ThrowIfNull(rows);
            ArgumentNullException.ThrowIfNull(model);

            IEnumerable<PermissionRow> filtered = rows;
            if (!string.IsNullOrWhiteSpace(model.SearchText))
            {
                filtered = filtered.Where(m =>
                    m.Assignee.Contains(model.SearchText, StringComparison.OrdinalIgnoreCase) ||
                    m.Identifier.Contains(model.SearchText, StringComparison.OrdinalIgnoreCase) ||
                    m.Source.Contains(model.SearchText, StringComparison.OrdinalIgnoreCase));
            }

            // The matches are materialized once, so the total and the page come from the same set;
            // the total is taken before paging.
            var matching = filtered.ToList();
            var total = matching.Count;

            IOrderedEnumerable<PermissionRow> ordered = null;
            // Sorts run in Priority order; the first becomes the primary key and the rest break
            // ties. Entries with direction None are skipped.
            foreach (var sort in model.SortModel.Where(m => m.Direction != OrderDirection.None).OrderBy(m => m.Priority))
            {
                Func<PermissionRow, string> selector = sort.FieldName switch
                {
                    nameof(PermissionRow.Assignee) => m => m.Assignee,
                    nameof(PermissionRow.Identifier) => m => m.Identifier,
                    nameof(PermissionRow.Source) => m => m.Source,
                    _ => null
                };
                // A field that can't be sorted on is ignored; if none remain, the rows keep the
                // order Build gave them.
                if (selector is null)
                    continue;

                var descending = sort.Direction == OrderDirection.Descending;
                ordered = ordered == null
                    ? descending ? matching.OrderByDescending(selector, StringComparer.OrdinalIgnoreCase) : matching.OrderBy(selector, StringComparer.OrdinalIgnoreCase)
                    : descending ? ordered.ThenByDescending(selector, StringComparer.OrdinalIgnoreCase) : ordered.ThenBy(selector, StringComparer.OrdinalIgnoreCase);
            }

            // A PageSize of zero or less returns every match on one page, and a negative PageIndex
            // is treated as 0. For example, PageSize 10 and PageIndex 2 skip 20 rows and take 10.
            var pageSize = model.PageSize > 0 ? model.PageSize : matching.Count;
            return new QueryResult<PermissionRow>
            {
                Items = (ordered ?? matching.AsEnumerable())
                    .Skip(pageSize * Math.Max(model.PageIndex, 0))
                    .Take(pageSize)
                    .ToList(),
                TotalCount = total
            };
        }
    }
}
