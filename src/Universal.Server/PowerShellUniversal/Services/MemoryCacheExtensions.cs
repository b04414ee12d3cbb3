/*
 * Lists the keys of an IMemoryCache, either all of them or only those of one type.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Caching.Memory;

namespace PowerShellUniversal.Services
{
    public static class MemoryCacheExtensions
    {
        public static System.Collections.IEnumerable GetKeys(this IMemoryCache memoryCache)
        {
            // Works only on the concrete MemoryCache; any other IMemoryCache implementation makes
            // this cast throw.
            return ((MemoryCache)memoryCache).Keys;
        }

        public static IEnumerable<T> GetKeys<T>(this IMemoryCache memoryCache)
        {
            // Keys of other types are skipped silently.
            return memoryCache.GetKeys().OfType<T>();
        }
    }
}
