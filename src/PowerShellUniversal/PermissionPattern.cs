/*
 * Encodes the intersection of two permission-pattern sets as one synthetic regex string, and tests
 * permissions against both ordinary regexes and those synthetic strings. Intersect turns the
 * distinct granted and selected lists into JSON and then base64, and wraps the result in a fixed
 * prefix. MatchPattern recognizes that prefix, decodes the two groups, and requires the permission
 * to match at least one pattern in each group. It recurses through IsMatch with a depth counter.
 * Malformed patterns become ArgumentException, which is reported to the optional callback as a
 * no-match, as are regex timeouts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace PowerShellUniversal
{
    /// <summary>
    /// Provides permission-pattern evaluation helpers.
    /// </summary>
    public static class PermissionPattern
    {
        /// <summary>
        /// The leading (?!) always fails, so a plain regex engine matches nothing on this string;
        /// the rest is a regex comment carrying the base64 payload, closed by the final ')', which
        /// base64 text never contains.
        /// </summary>
        private const string IntersectionPrefix = "(?!)(?#PSU-Permission-Intersection:";
        /// <summary>
        /// Each nested intersection raises depth by one; once depth reaches 16, the pattern is
        /// rejected as malformed instead of being decoded further.
        /// </summary>
        private const int MaximumIntersectionDepth = 16;

        /// <summary>
        /// Produces a canonical, non-empty synthetic regular expression whose
        /// match result is the logical intersection of the supplied pattern
        /// sets. Each selected pattern must match at least one granted pattern.
        /// An empty set on either side yields no patterns.
        /// </summary>
        public static string[] Intersect(
            IEnumerable<string> grantedPatterns,
            IEnumerable<string> selectedPatterns
        )
        {
            // Exact duplicates are dropped by ordinal comparison while first-occurrence order is
            // kept, so the same sets listed in a different order encode to different strings.
            var granted = grantedPatterns?.Distinct(StringComparer.Ordinal)
                .ToArray()
                ?? throw new ArgumentNullException(nameof(grantedPatterns));
            var selected = selectedPatterns?.Distinct(StringComparer.Ordinal)
                .ToArray()
                ?? throw new ArgumentNullException(nameof(selectedPatterns));

            // An empty group could never be satisfied during matching, so no pattern is returned
            // at all.
            if (granted.Length == 0 || selected.Length == 0)
            {
                return Array.Empty<string>();
            }

            // The payload has the shape [["a.*"],["a.b"]], the two-element string-array pair that
            // MatchPattern requires after decoding.
            var payload = JsonConvert.SerializeObject(
                new[] { granted, selected },
                new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.None,
                }
            );
            var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
            return new[] { $"{IntersectionPrefix}{encoded})" };
        }

        public static bool IsMatch(
            string permission,
            string pattern,
            Action<string, Exception> onMatchError = null
        )
        {
            return IsMatch(permission, pattern, 0, onMatchError);
        }

        private static bool IsMatch(
            string permission,
            string pattern,
            int depth,
            Action<string, Exception> onMatchError
        )
        {
            try
            {
                // Only ArgumentException (including its subclasses) and regex timeouts are caught,
                // and only when a callback exists; without one they reach the caller.
                return MatchPattern(permission, pattern, depth, onMatchError);
            }
            catch (ArgumentException error) when (onMatchError != null)
            {
                onMatchError(pattern, error);
                return false;
            }
            catch (RegexMatchTimeoutException error)
                when (onMatchError != null)
            {
                onMatchError(pattern, error);
                return false;
            }
        }

        private static bool MatchPattern(
            string permission,
            string pattern,
            int depth,
            Action<string, Exception> onMatchError
        )
        {
            if (string.IsNullOrWhiteSpace(pattern))
            {
                throw new ArgumentException(null, nameof(pattern));
            }

            if (!pattern.StartsWith(
                    IntersectionPrefix,
                    StringComparison.Ordinal
                ))
            {
                return Regex.IsMatch(
                    permission,
                    pattern,
                    RegexOptions.CultureInvariant,
                    Permission.RegexMatchTimeout
                );
            }

            if (
                depth >= MaximumIntersectionDepth ||
                !pattern.EndsWith(")", StringComparison.Ordinal)
            )
            {
                throw new ArgumentException(null, nameof(pattern));
            }

            string[][] groups;
            try
            {
                // Strips the prefix and the single trailing ')' checked above, leaving only the
                // base64 text.
                var encoded = pattern.Substring(
                    IntersectionPrefix.Length,
                    pattern.Length - IntersectionPrefix.Length - 1
                );
                groups = JsonConvert.DeserializeObject<string[][]>(
                    Encoding.UTF8.GetString(
                        Convert.FromBase64String(encoded)
                    ),
                    new JsonSerializerSettings
                    {
                        TypeNameHandling = TypeNameHandling.None,
                    }
                );
            }
            catch (FormatException error)
            {
                throw new ArgumentException(
                    null,
                    nameof(pattern),
                    error
                );
            }
            catch (JsonException error)
            {
                throw new ArgumentException(
                    null,
                    nameof(pattern),
                    error
                );
            }

            if (
                groups == null ||
                groups.Length != 2 ||
                groups.Any(group => group == null)
            )
            {
                throw new ArgumentException(null, nameof(pattern));
            }

            // Example: permission "a.b" with groups ["a.*"] and ["a.b","c"] matches "a.*" in the
            // first group and "a.b" in the second, so it returns true; "c" fails the first group.
            // Each nested call goes through IsMatch, so with a callback a bad grant counts as a
            // miss and the other grants are still tried.
            return groups.All(group =>
                group.Any(grant =>
                    IsMatch(permission, grant, depth + 1, onMatchError)
                )
            );
        }
    }
}
