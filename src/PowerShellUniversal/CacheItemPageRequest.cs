/*
 * Paging request for cache items: a template CacheItem, Skip and Take, and whether to include each
 * item's Value.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class CacheItemPageRequest
    {
        /// <summary>
        /// Defaults to a new CacheItem, so CacheItem is not null unless it is set to null.
        /// </summary>
        [DataMember(Order = 1)]
        public CacheItem CacheItem { get; set; } = new CacheItem();

        [DataMember(Order = 2)]
        public int Skip { get; set; }

        [DataMember(Order = 3)]
        public int Take { get; set; }

        [DataMember(Order = 4)]
        public bool IncludeValue { get; set; }
    }
}
