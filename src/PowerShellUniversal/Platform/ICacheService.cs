/*
 * Cache contract. It reads one entry, a filtered list or a page, sets or removes an entry, and
 * clears the cache by security context id.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal.Platform;

[ServiceContract]
public interface ICacheService
{
    /// <summary>
    /// includeValue chooses whether listed items carry their values.
    /// </summary>
    Task<IEnumerable<CacheItem>> GetCacheDataAsync(CacheItem cacheItem, bool includeValue);
    Task<CacheItemPage> GetCacheDataPageAsync(CacheItemPageRequest request);
    void SetCacheData(CacheItem request);
    void RemoveCacheData(CacheItem key);
    CacheItem GetCacheData(CacheItem key);
    Task<BoolRequest> ClearCache(StringRequest securityContextId);
}
