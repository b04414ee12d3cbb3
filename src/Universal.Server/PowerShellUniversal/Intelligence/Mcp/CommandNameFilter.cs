using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PowerShellUniversal.Intelligence.Mcp;

/// <summary>
/// Filters and orders command names with a wildcard or plain pattern matched
/// case-insensitively against the full command name and the noun after the
/// verb prefix.
/// </summary>
internal static class CommandNameFilter
{
    // Native commands carry their own UD/PSU noun prefixes. Stripping a known
    // prefix lets a plain filter like 'Dashboard' match the noun 'PSUDashboard'.
    // Prefixes are tried in the order listed.
    private static readonly string[] NounPrefixes = ["UD", "PSU"];

    /// <summary>
    /// Whether the pattern carries wildcard characters. Wildcarded filters are
    /// treated as an explicit ask for every command they match.
    /// </summary>
    public static bool ContainsWildcard(string text)
    {
        return text.AsSpan().IndexOfAny('*', '?') >= 0;
    }

    /// <summary>
    /// Builds the case-insensitive regular expression equivalent to a PowerShell
    /// wildcard pattern. Only '*' and '?' are special; the rest of the pattern is
    /// escaped so other regex characters match literally.
    /// </summary>
    public static Regex CreateWildcardRegex(string pattern)
    {
        ArgumentNullException.ThrowIfNull(pattern);

        // Regex.Escape turns '*' and '?' into "\*" and "\?", so only those escaped forms are
        // rewritten. For example, "Get-*Job?" becomes "^Get-.*Job.$". The anchors force a
        // whole-name match.
        var escaped = Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".");
        // Singleline lets '*' and '?' also match newlines. NonBacktracking keeps matching linear
        // in the name length for any pattern.
        return new Regex(
            "^" + escaped + "$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }

    /// <summary>
    /// Applies the filter to candidate command names. An empty filter keeps every
    /// distinct name ordered alphabetically. A wildcarded filter keeps the
    /// matches ordered alphabetically. A plain filter keeps matches only and
    /// orders them by relevance, then alphabetically. Unique names only, matched
    /// case-insensitively.
    /// </summary>
    public static List<string> Apply(IEnumerable<string> names, string filter)
    {
        // A null sequence is treated as empty. Blank names are dropped, and duplicates differing
        // only in case keep the first spelling seen.
        var distinct = (names ?? Enumerable.Empty<string>())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A null or whitespace-only filter counts as empty and returns every name.
        var text = filter?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return distinct.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        if (ContainsWildcard(text))
        {
            var wildcard = CreateWildcardRegex(text);
            return distinct
                .Where(name => wildcard.IsMatch(name))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // Ties in rank fall back to case-insensitive alphabetical order, so output is stable for
        // equal relevance.
        return distinct
            .Select(name => (Name: name, Rank: Rank(name, text)))
            .Where(match => match.Rank >= 0)
            .OrderBy(match => match.Rank)
            .ThenBy(match => match.Name, StringComparer.OrdinalIgnoreCase)
            .Select(match => match.Name)
            .ToList();
    }

    /// <summary>
    /// The noun portion of a command name: everything after the first hyphen.
    /// </summary>
    public static string GetNoun(string name)
    {
        var separator = name.IndexOf('-');
        // A name without a hyphen is its own noun. Otherwise "Get-UDApp" yields "UDApp".
        return separator < 0 ? name : name[(separator + 1)..];
    }

    /// <summary>
    /// Relevance of a command against the filter, lower is better, negative means
    /// no match. Exact name and exact noun rank above prefix matches, which rank
    /// above substring matches.
    /// </summary>
    private static int Rank(string name, string text)
    {
        if (name.Equals(text, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        var noun = GetNoun(name);
        var stripped = StripNounPrefix(noun);
        if (noun.Equals(text, StringComparison.OrdinalIgnoreCase)
            || stripped.Equals(text, StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        // With filter "Dash", "Get-PSUDashboard" strips to "Dashboard" and ranks 2.
        if (noun.StartsWith(text, StringComparison.OrdinalIgnoreCase)
            || stripped.StartsWith(text, StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        // This searches the full name, verb included, so "Get" matches every Get- command at the
        // lowest rank.
        return name.Contains(text, StringComparison.OrdinalIgnoreCase) ? 3 : -1;
    }

    // Removes a known native noun prefix so 'Service' matches 'UDService' and
    // 'Dashboard' matches 'PSUDashboard'. Returns the noun unchanged when no
    // known prefix applies.
    private static string StripNounPrefix(string noun)
    {
        foreach (var prefix in NounPrefixes)
        {
            // The length check means a noun that is only a prefix, such as "PSU", is never
            // stripped to an empty string.
            if (noun.Length > prefix.Length && noun.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return noun[prefix.Length..];
            }
        }

        return noun;
    }
}
