/*
 * Holds one page of cache items with its paging numbers, and the request for such a page, which
 * carries a CacheItem alongside skip, take and an IncludeValue flag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace PowerShellUniversal;

[DataContract]
public class CacheItemPage
{
    public CacheItemPage()
    {
    }

    public CacheItemPage(IEnumerable<CacheItem> items, int take, int skip, int total)
    {
        // ToList enumerates the incoming sequence once here, so a lazy query is not run again each
        // time Items is read.
        Items = items.ToList();
        Take = take;
        Skip = skip;
        Total = total;
    }

    [DataMember(Order = 1)]
    public List<CacheItem> Items { get; set; } = new();

    [DataMember(Order = 2)]
    public int Take { get; set; }
    [DataMember(Order = 3)]
    public int Skip { get; set; }
    [DataMember(Order = 4)]
    public int Total { get; set; }
}

[DataContract]
public class CacheItemPageRequest
{
    [DataMember(Order = 2)]
    public int Skip { get; set; }
    [DataMember(Order = 3)]
    public int Take { get; set; }
    [DataMember(Order = 4)]
    public bool IncludeValue { get; set; }

    /// <summary>
    /// This member is declared last but has Order 1, and serialization follows Order, not
    /// declaration order.
    /// </summary>
    [DataMember(Order = 1)]
    public CacheItem CacheItem { get; set; } = new();
}
