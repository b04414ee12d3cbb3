/*
 * Dictionary-like helpers over a list of KeyValue pairs, matching keys case-insensitively and
 * skipping entries whose key is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PowerShellUniversal
{
    public static class GrpcExtensions
    {
        /// <summary>
        /// Always appends, so adding an existing key leaves a duplicate; Get and Set then act on
        /// the first match.
        /// </summary>
        public static void Add(this List<KeyValue> list, string key, string value)
        {
            list.Add(new KeyValue { Key = key, Value = value });
        }

        /// <summary>
        /// First throws InvalidOperationException when no key matches, so check ContainsKey
        /// beforehand.
        /// </summary>
        public static string Get(this List<KeyValue> list, string key)
            => list.First(m => m.Key?.Equals(key, StringComparison.OrdinalIgnoreCase) == true).Value;

        /// <summary>
        /// Also throws when the key is absent; it never adds a new entry.
        /// </summary>
        public static void Set(this List<KeyValue> list, string key, string value)
            => list.First(m => m.Key?.Equals(key, StringComparison.OrdinalIgnoreCase) == true).Value = value;

        public static bool ContainsKey(this List<KeyValue> list, string key)
            => list.Any(m => m.Key?.Equals(key, StringComparison.OrdinalIgnoreCase) == true);
    }
}
