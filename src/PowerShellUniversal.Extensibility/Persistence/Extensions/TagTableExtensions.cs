/*
 * Runs a paged, filtered and sorted tag search inside the table's query callback. Search text
 * matches name or description case-insensitively, each sort entry with a direction is applied in
 * turn, and the result holds one page plus the total match count. The private helpers use async EF
 * Core execution only when the provider supports it, so in-memory queryables work too.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace PowerShellUniversal.Extensibility.Persistence.Extensions
{
    public static class TagTableExtensions
    {
        public static async Task<QueryResult<Tag>> QueryAsync(this ITable<Tag> table, TableQueryModel model) => await table.QueryAsync(async tags =>
        {
            var searchText = model.SearchText?.Trim().ToLower() ?? string.Empty;
            if(!string.IsNullOrWhiteSpace(searchText))
            {
                tags = tags.Where(x => (x.Name != null && x.Name.ToLower().Contains(searchText)) || (x.Description != null && x.Description.ToLower().Contains(searchText)));
            }

            // Each entry reorders with OrderBy rather than ThenBy, so the last applicable entry
            // sets the primary order; unknown field names leave the sequence unchanged.
            foreach (var by in model.SortModel.Where(x => x.Direction != OrderDirection.None))
            {
                
                switch (by.Direction)
                {
                    case OrderDirection.Ascending:
                        tags = by.FieldName switch
                        {
                            "Name" => tags.OrderBy(x => x.Name),
                            "Description" => tags.OrderBy(x => x.Description),
                            _ => tags
                        };
                        break;
                    // Any direction other than Ascending sorts descending.
                    default:
                        tags = by.FieldName switch
                        {
                            "Name" => tags.OrderByDescending(x => x.Name),
                            "Description" => tags.OrderByDescending(x => x.Description),
                            _ => tags
                        };
                        break;
                }
            }

            // TotalCount is taken on the filtered query before Skip and Take, so it counts all
            // matches, not just this page.
            return new QueryResult<Tag>
            {
                Items = await ToArrayAsync(tags.Skip(model.StartIndex).Take(model.PageSize)),
                TotalCount = await CountAsync(tags)
            };
        });
        private static Task<int> CountAsync(IQueryable<Tag> tags)
        {
            // CountAsync and ToArrayAsync throw on providers that are not IAsyncQueryProvider,
            // hence the synchronous fallback.
            return tags.Provider is IAsyncQueryProvider ? tags.CountAsync() : Task.FromResult(tags.Count());
        }

        private static Task<Tag[]> ToArrayAsync(IQueryable<Tag> tags)
        {
            return tags.Provider is IAsyncQueryProvider ? tags.ToArrayAsync() : Task.FromResult(tags.ToArray());
        }
    }
}
