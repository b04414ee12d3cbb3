/*
 * Finds identities by name without regard to case, returns the identity named "System" or inserts
 * it if none is found, and builds one filtered, sorted page of identities plus a total count. The
 * paged query runs inside the callback passed to the table's QueryAsync, which supplies an
 * IQueryable of identities. The two private helpers let that same query code run on either an EF
 * Core async provider or a plain LINQ sequence.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace PowerShellUniversal.Extensibility.Persistence.Extensions;

/// <summary>
/// Provides extension methods for querying and managing Identity records.
/// </summary>
public static class IdentityTableExtensions
{
    /// <summary>
    /// Retrieves an identity by name.
    /// </summary>
    /// <param name="table">The table instance of a Repository.</param>
    /// <param name="name">Identity name to search for.</param>
    /// <returns>An identity associated with the specified name.</returns>
    public static Identity? GetByName(this ITable<Identity> table, string name)
    {
        // Null, empty or whitespace-only names return null at once, without querying the table.
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // Both sides are lowercased, so "SYSTEM" matches a stored "System". Rows with a null Name
        // are excluded before ToLower is called on it. If several rows match, only the first one
        // is returned.
        var normalizedName = name.ToLower();
        return table.FirstOrDefault(m => m.Name != null && m.Name.ToLower() == normalizedName);
    }

    /// <summary>
    /// Retrieves an instance of the System Identity. Creates a new instance if it doesn't exist.
    /// </summary>
    /// <param name="table">The table instance of a Repository.</param>
    /// <returns>The System Identity.</returns>
    public static async Task<Identity> GetOrCreateSystemIdentityAsync(this ITable<Identity> table)
    {
        // Because the lookup ignores case, an existing row named "system" is returned rather than
        // a second System identity being inserted.
        var system = table.GetByName("System");

        if(system != null) return system;

        system = new Identity
        {
            Name = "System"
        };
        system = await table.InsertAsync(system);

        return system;
    }
    
    /// <summary>
    /// Retrieves a paginated list of identities based on the specified query model and role.
    /// </summary>
    public static async Task<QueryResult<Identity>> QueryAsync(this ITable<Identity> table, TableQueryModel model, string? roleName = null)
    {
        var result = await table.QueryAsync(async identities =>
        {
            // The System identity is kept out of listings in two ways: by its exact name and by
            // its System flag.
            identities = identities.Where(identity => identity.Name != "System" && !identity.System);
            // The search text is trimmed and lowercased once, and a null becomes empty. Either
            // way, blank text skips the search filter below.
            var searchText = model.SearchText?.Trim().ToLower() ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(searchText))
            {
                // This is a substring match on either field, so "adm" matches a role name of
                // "Administrator".
                identities = identities.Where(identity =>
                    (identity.Name != null && identity.Name.ToLower().Contains(searchText)) ||
                    (identity.RoleName != null && identity.RoleName.ToLower().Contains(searchText)));
            }

            if (!string.IsNullOrWhiteSpace(roleName))
            {
                // Wrapping both sides in commas matches whole comma-separated entries only. For
                // example, ",admin," is found in ",operator,admin," but not in ",administrator,".
                // A space after a comma in RoleName prevents the match.
                var role = $",{roleName.ToLower()},";
                identities = identities.Where(identity => identity.RoleName != null &&
                                                          $",{identity.RoleName.ToLower()},".Contains(role));
            }

            // Entries whose direction is None are skipped, and an unrecognised field name leaves
            // the ordering unchanged.
            foreach (var sort in model.SortModel.Where(sort => sort.Direction != OrderDirection.None))
            {
                if (sort.Direction == OrderDirection.Ascending)
                {
                    identities = sort.FieldName switch
                    {
                        nameof(Identity.Name) => identities.OrderBy(identity => identity.Name),
                        nameof(Identity.RoleName) => identities.OrderBy(identity => identity.RoleName).ThenBy(identity => identity.Id),
                        nameof(Identity.LocalAccount) => identities.OrderBy(identity => identity.LocalAccount),
                        _ => identities
                    };
                }
                else
                {
                    identities = sort.FieldName switch
                    {
                        nameof(Identity.Name) => identities.OrderByDescending(identity => identity.Name),
                        nameof(Identity.RoleName) => identities.OrderByDescending(identity => identity.RoleName).ThenBy(identity => identity.Id),
                        nameof(Identity.LocalAccount) => identities.OrderByDescending(identity => identity.LocalAccount),
                        _ => identities
                    };
                }
            }

            var queryResult = new QueryResult<Identity>();
            
            // The page is taken after filtering and sorting. For example, StartIndex 20 with
            // PageSize 10 returns the 21st to 30th matching rows.
            queryResult.Items = await ToArrayAsync(
                identities.Skip(model.StartIndex)
                    .Take(model.PageSize));
            // The count uses the filtered query without Skip/Take, so TotalCount is the number of
            // all matches, not the size of the page.
            queryResult.TotalCount = await CountAsync(identities);

            return queryResult;
        });
        
        return result;
    }

    private static Task<int> CountAsync(IQueryable<Identity> identities)
    {
        // EF Core's CountAsync is used only when the provider supports async execution; otherwise
        // Count runs synchronously and the result is wrapped in a completed task.
        return identities.Provider is IAsyncQueryProvider ? identities.CountAsync() : Task.FromResult(identities.Count());
    }

    private static Task<Identity[]> ToArrayAsync(IQueryable<Identity> identities)
    {
        return identities.Provider is IAsyncQueryProvider ? identities.ToArrayAsync() : Task.FromResult(identities.ToArray());
    }
}
