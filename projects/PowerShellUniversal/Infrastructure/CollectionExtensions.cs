using System.Collections;
using System.Management.Automation;

namespace PowerShellUniversal;

/// <summary>
/// Lookups that give a default instead of throwing when the key is missing.
/// </summary>
public static class DictionaryExtensions
{
    /// <summary>
    /// The key must match as the dictionary compares keys (exactly, for a default dictionary).
    /// </summary>
    public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
    {
        return dictionary != null && key != null && dictionary.TryGetValue(key, out var value) ? value : defaultValue;
    }

    /// <summary>
    /// Adds the key or replaces its value.
    /// </summary>
    public static void SetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
    {
        dictionary[key] = value;
    }

    /// <summary>
    /// True when both hold the same keys with equal values; two nulls are equal.
    /// </summary>
    public static bool DictionaryEquals<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IDictionary<TKey, TValue> other)
    {
        if (dictionary == null || other == null)
        {
            return dictionary == null && other == null;
        }

        return dictionary.Count == other.Count && dictionary.All(pair => other.TryGetValue(pair.Key, out var value) && EqualityComparer<TValue>.Default.Equals(pair.Value, value));
    }

    /// <summary>
    /// Converts the value PowerShell-style when it is not already a T; a missing key gives default.
    /// </summary>
    public static T GetValue<T>(this Hashtable hashtable, object key)
    {
        var value = hashtable?[key];
        if (value == null)
        {
            return default;
        }

        return value is T t ? t : LanguagePrimitives.ConvertTo<T>(value);
    }
}
