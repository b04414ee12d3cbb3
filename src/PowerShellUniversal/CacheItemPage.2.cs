/*
 * One page of cache items, along with the Take and Skip that produced it and the Total across all
 * pages.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class CacheItemPage
    {
        public CacheItemPage()
        {
        }

        /// <summary>
        /// Copies items into a new list, so later changes to the source sequence leave the page as
        /// it is; a null items argument makes the List constructor throw.
        /// </summary>
        public CacheItemPage(IEnumerable<CacheItem> items, int take, int skip, int total)
        {
            Items = new List<CacheItem>(items);
            Take = take;
            Skip = skip;
            Total = total;
        }

        /// <summary>
        /// Starts empty, so a page built with the parameterless constructor has an empty list
        /// rather than null.
        /// </summary>
        [DataMember(Order = 1)]
        public List<CacheItem> Items { get; set; } = new List<CacheItem>();

        [DataMember(Order = 2)]
        public int Take { get; set; }

        [DataMember(Order = 3)]
        public int Skip { get; set; }

        [DataMember(Order = 4)]
        public int Total { get; set; }
    }
}
