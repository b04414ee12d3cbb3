/*
 * Pages through stored data items visible to a set of roles, with optional wildcard key matching
 * and optional omission of the stored value. The whole query is built and run inside one
 * QuerySingleAsync callback, and the count and page are read through helpers that work with both
 * EF and plain LINQ providers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Query;
using PowerShellUniversal.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PowerShellUniversal.Extensibility.Persistence.Extensions
{
    public static class DataItemExtensions
    {
        /// <summary>
        /// skip must be zero or more and take must be -1 or more, with -1 meaning no limit. key and
        /// roles must not be null; a key of exactly "*" disables key filtering.
        /// </summary>
        public static async Task<DataPage<DataItem>> GetDataItemsAsync(this ITable<DataItem> table, string key, List<string> roles, bool includeValue, int skip, int take)
        {
            if (skip < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(skip));
            }

            if (take < -1)
            {
                throw new ArgumentOutOfRangeException(nameof(take));
            }

            System.Linq.Expressions.Expression<Func<DataItem, DataItem>> selectPred = d => new DataItem
            {
                AbsoluteExpirationRelativeToNow = d.AbsoluteExpirationRelativeToNow,
                Computer = d.Computer,
                Created = d.Created,
                Expiration = d.Expiration,
                Id = d.Id,
                Key = d.Key,
                SlidingExpiration = d.SlidingExpiration,
                Identity = d.Identity,
                LastRead = d.LastRead,
                Role = d.Role,
                Persistent = d.Persistent,
                Updated = d.Updated,
                Roles = d.Roles,
                Size = d.Size
            };

            // Upper-cased before comparing with RolesHash; an empty roles list matches no items.
            var normalizedRoles = roles.Select(r => r.ToUpperInvariant()).ToArray();

            if (key != "*")
            {
                // Turns glob stars into SQL LIKE wildcards, e.g. "report*" becomes "report%";
                // other LIKE characters such as _ pass through unchanged.
                key = key.Replace("*", "%");
            }

            async Task<DataPage<DataItem>> GetDataItemQueryable(IQueryable<DataItem> queryable)
            {
                if (key != "*")
                {
                    queryable = queryable
                    .Where(d => EF.Functions.Like(d.Key, key));
                }

                queryable = queryable
                .Where(x => x.RolesHash.Any(role => normalizedRoles.Contains(role)));

                // The projection copies only the listed columns, so returned items leave every
                // unlisted property at its default.
                if (!includeValue)
                {
                    // When we include values and materialize multiple rows it leads to memory pressure.
                    // This should be used sparingly.
                    queryable = queryable.Select(selectPred);
                }

                // Sorted by upper-cased key so the paging order ignores letter case.
                queryable = queryable
                .OrderBy(k => k.Key.ToUpper());

                // Counted before Skip and Take, so TotalCount is the full number of matches; e.g.
                // 45 matches with skip 40 and take 10 give 5 results and a TotalCount of 45.
                var totalCount = await CountAsync(queryable);
                var results = await ToArrayAsync(queryable.Skip(skip).Take(take == -1 ? int.MaxValue : take));

                return new DataPage<DataItem>
                {
                    Results = results,
                    TotalCount = totalCount
                };
            }

            return await table.QuerySingleAsync(GetDataItemQueryable);
        }

        /// <summary>
        /// Uses EF's async Count only when the provider supports it; otherwise counts synchronously
        /// and returns a completed task, so in-memory queryables still work.
        /// </summary>
        static Task<int> CountAsync(IQueryable<DataItem> queryable)
        {
            // If the queryable is actually async, use it
            if (queryable.Provider is IAsyncQueryProvider)
            {
                return queryable.CountAsync();
            }

            // Else just immediately complete
            return Task.FromResult(queryable.Count());
        }

        static Task<DataItem[]> ToArrayAsync(IQueryable<DataItem> queryable)
        {
            // If the queryable is actually async, use it
            if (queryable.Provider is IAsyncQueryProvider)
            {
                return queryable.ToArrayAsync();
            }

            // Else just immediately complete
            return Task.FromResult(queryable.ToArray());
        }
    }
}
