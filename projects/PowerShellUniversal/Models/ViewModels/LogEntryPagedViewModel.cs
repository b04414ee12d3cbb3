using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PowerShellUniversal;

namespace UniversalAutomation.ViewModels
{
    /// <summary>
    /// A page of log entries, filtered by scope, feature, resource and level (each matched exactly
    /// when set) and ordered by time, newest first unless OrderDirection says otherwise.
    /// </summary>
    public class LogEntryPagedViewModel : PagedViewModel<LogEntry>
    {
        public string Scope { get; set; }

        public string Feature { get; set; }

        public string Resource { get; set; }

        public string Level { get; set; }

        /// <summary>
        /// Reads the matching entries from the database into Page and Total. A Take of 0 or less
        /// reads every entry after Skip.
        /// </summary>
        public async Task PopulatePage(IDatabase database)
        {
            var (page, total) = await database.GetTable<LogEntry>().QuerySingleAsync(query =>
            {
                if (!string.IsNullOrEmpty(Scope))
                {
                    query = query.Where(entry => entry.Scope == Scope);
                }

                if (!string.IsNullOrEmpty(Feature))
                {
                    query = query.Where(entry => entry.Feature == Feature);
                }

                if (!string.IsNullOrEmpty(Resource))
                {
                    query = query.Where(entry => entry.Resource == Resource);
                }

                if (!string.IsNullOrEmpty(Level))
                {
                    query = query.Where(entry => entry.Level == Level);
                }

                var count = query.LongCount();

                // None leaves the stored order as it is.
                if (OrderDirection == OrderDirection.Ascending)
                {
                    query = query.OrderBy(entry => entry.TimeStamp).ThenBy(entry => entry.LogId);
                }
                else if (OrderDirection == OrderDirection.Descending)
                {
                    query = query.OrderByDescending(entry => entry.TimeStamp).ThenByDescending(entry => entry.LogId);
                }

                query = query.Skip(Math.Max(0, Skip));

                if (Take > 0)
                {
                    query = query.Take(Take);
                }

                return Task.FromResult(((IEnumerable<LogEntry>)query.ToArray(), count));
            });

            Page = page;
            Total = total;
        }
    }
}
