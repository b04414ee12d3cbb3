using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PowerShellUniversal.Automation
{
    /// <summary>
    /// Masks the values of common secret keys inside JSON, form-encoded or
    /// key/value text. Any value attached to a key that looks like a credential
    /// is redacted regardless of its content.
    /// </summary>
    public static class SensitiveDataRedactor
    {
        /// <summary>
        /// Keys whose associated values should always be considered secret.
        /// Matching is case-insensitive and operates on whole words.
        /// </summary>
        public static readonly IReadOnlyList<string> DefaultKeys = new[]
        {
            "password", "passwd", "pwd", "secret", "client_secret", "clientsecret",
            "api_key", "apikey", "access_token", "accesstoken", "refresh_token",
            "refreshtoken", "id_token", "idtoken", "assertion", "authorization",
            "credential", "credentials", "connection_string", "connectionstring",
            "private_key", "privatekey", "token"
        };

        /// <summary>
        /// Fixed length, so the mask never reveals how long the secret was.
        /// </summary>
        private const string Mask = "********";

        /// <summary>
        /// Applies three passes in order: quoted JSON pairs, then name=value, then unquoted key:
        /// value. Null or empty input is returned unchanged.
        /// </summary>
        public static string Redact(string input, IEnumerable<string> additionalKeys = null)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            // Blank extra keys are dropped and duplicates removed ignoring case, so "Token" adds
            // nothing beside "token".
            var keys = additionalKeys == null
                ? DefaultKeys
                : DefaultKeys.Concat(additionalKeys.Where(k => !string.IsNullOrWhiteSpace(k)))
                    .Distinct(System.StringComparer.OrdinalIgnoreCase)
                    .ToList();

            // Keys are escaped so characters like "." or "+" in a custom key match literally.
            var escaped = string.Join("|", keys.Select(Regex.Escape));

            // "key": "value" / 'key': 'value'
            input = Regex.Replace(input,
                $"(?<key>[\"'](?:{escaped})[\"'])" + @"(?<sep>\s*:\s*)(?<quote>[""'])(?:(?!\k<quote>).)*\k<quote>",
                m => $"{m.Groups["key"].Value}{m.Groups["sep"].Value}{m.Groups["quote"].Value}{Mask}{m.Groups["quote"].Value}",
                RegexOptions.IgnoreCase);

            // name=value (form-encoded body)
            input = Regex.Replace(input,
                $"(?<key>\\b(?:{escaped})\\b)(?<sep>\\s*=\\s*)(?<value>[^&\\r\\n;]+)",
                m => $"{m.Groups["key"].Value}{m.Groups["sep"].Value}{Mask}",
                RegexOptions.IgnoreCase);

            // key: value (unquoted)
            input = Regex.Replace(input,
                $"(?<key>\\b(?:{escaped})\\b)(?<sep>\\s*:\\s*)(?<value>[^\\r\\n,}}]+)",
                m => $"{m.Groups["key"].Value}{m.Groups["sep"].Value}{Mask}",
                RegexOptions.IgnoreCase);

            return input;
        }
    }
}
