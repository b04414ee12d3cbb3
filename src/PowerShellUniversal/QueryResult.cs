/*
 * Pairs a sequence of items with a separately set total count.
 */
using System.Collections.Generic;

namespace PowerShellUniversal
{
    public class QueryResult<T>
    {
        public IEnumerable<T> Items { get; set; }

        public int TotalCount { get; set; }
    }
}
