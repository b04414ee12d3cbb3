using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace PowerShellUniversal
{
    /// <summary>
    /// A permission grants an identity or a role one access on a resource. Identifier has the form
    /// "resource/access", for example "automation.scripts/read" or, for a script folder,
    /// "automation.scripts.Folder/*/read"; "*" alone grants everything. A resource also covers the
    /// resources below it, so "automation/read" covers "automation.schedules/read".
    /// </summary>
    [DataContract]
    public class Permission : IModel
    {
        /// <summary>
        /// Upper bound for matching one permission against one pattern.
        /// </summary>
        public static readonly TimeSpan RegexMatchTimeout = TimeSpan.FromSeconds(1);

        /// <summary>
        /// The accesses an identifier may end with.
        /// </summary>
        private static readonly string[] Accesses = { "*", "read", "create", "update", "delete", "execute", "view" };

        /// <summary>
        /// The accesses a script folder permission may grant.
        /// </summary>
        private static readonly string[] FolderAccesses = { "*", "read", "create", "update", "delete", "execute" };

        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string Identifier { get; set; }

        [DataMember(Order = 3)]
        public string Resource { get; set; }

        [DataMember(Order = 4)]
        public string Role { get; set; }

        [DataMember(Order = 5)]
        public Identity Identity { get; set; }

        [DataMember(Order = 6)]
        public PermissionScope Scope { get; set; }

        [DataMember(Order = 7)]
        public bool BuiltIn { get; set; }

        /// <summary>
        /// The pattern the identifier grants, as matched by PermissionPattern; null when the
        /// identifier is blank.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public string IdentifierRegex => GetRegexIdentifier(Identifier);

        /// <summary>
        /// The identifier without its access, with backslashes turned into slashes; for example
        /// "automation.scripts.Folder/a.ps1/read" gives "automation.scripts.Folder/a.ps1".
        /// </summary>
        public string GetResourceIdentifier()
        {
            if (string.IsNullOrWhiteSpace(Identifier))
            {
                return Resource;
            }

            var identifier = Identifier.Replace('\\', '/');
            var index = identifier.LastIndexOf('/');
            return index < 0 ? identifier : identifier.Substring(0, index);
        }

        /// <summary>
        /// Turns an identifier into an anchored pattern. "*" becomes "(.*)". Otherwise the resource
        /// part matches itself and everything below it ("apis/read" matches "apis/read" and
        /// "apis.endpoints.x/read"), "*" in the resource matches anything, and an access of "*"
        /// matches any single access. Returns null for a blank identifier.
        /// </summary>
        public static string GetRegexIdentifier(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier))
            {
                return null;
            }

            identifier = identifier.Trim().Replace('\\', '/');

            if (identifier == "*")
            {
                return "(.*)";
            }

            var (resource, access) = Split(identifier);

            var pattern = new StringBuilder("^");
            pattern.Append(ResourcePattern(resource));
            // Sub-resources follow a dot, and script paths below a resource may contain slashes.
            pattern.Append(@"(\..*)?/");
            pattern.Append(access == "*" ? "[^/]+" : Regex.Escape(access));
            pattern.Append('$');
            return pattern.ToString();
        }

        /// <summary>
        /// Throws ArgumentException when the identifier is blank, lacks a resource or access, names
        /// an unknown access, or does not form a valid pattern.
        /// </summary>
        public static void ValidateIdentifier(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier))
            {
                throw new ArgumentException("Permission identifiers cannot be empty.", nameof(identifier));
            }

            if (identifier.Trim() == "*")
            {
                return;
            }

            var (resource, access) = Split(identifier.Trim().Replace('\\', '/'));

            if (string.IsNullOrWhiteSpace(resource))
            {
                throw new ArgumentException($"Permission '{identifier}' does not name a resource.", nameof(identifier));
            }

            if (!Accesses.Contains(access, StringComparer.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"Permission '{identifier}' has an unknown access '{access}'. Valid accesses are {string.Join(", ", Accesses)}.", nameof(identifier));
            }

            try
            {
                _ = new Regex(GetRegexIdentifier(identifier), RegexOptions.CultureInvariant, RegexMatchTimeout);
            }
            catch (ArgumentException ex)
            {
                throw new ArgumentException($"Permission '{identifier}' is not valid: {ex.Message}", nameof(identifier), ex);
            }
        }

        /// <summary>
        /// Returns a message when access is not one a script folder permission can grant, or null
        /// when it is.
        /// </summary>
        public static string GetInvalidAccessError(string resource, string access)
        {
            if (FolderAccesses.Contains(access?.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                return null;
            }

            return $"The access '{access}' is not valid for folder permission '{resource}'. Valid accesses are {string.Join(", ", FolderAccesses)}.";
        }

        /// <summary>
        /// Splits at the last slash; an identifier without one is a resource with access "*".
        /// </summary>
        private static (string Resource, string Access) Split(string identifier)
        {
            var index = identifier.LastIndexOf('/');
            return index < 0 ? (identifier, "*") : (identifier.Substring(0, index), identifier.Substring(index + 1).ToLowerInvariant());
        }

        private static string ResourcePattern(string resource)
        {
            // A "*" stands for any text. A ".*" written as a wildcard keeps its leading dot
            // optional, so ".*" alone matches every resource.
            var builder = new StringBuilder();
            for (var i = 0; i < resource.Length; i++)
            {
                if (resource[i] == '.' && i + 1 < resource.Length && resource[i + 1] == '*')
                {
                    builder.Append(@"(\..*|.*)");
                    i++;
                }
                else if (resource[i] == '*')
                {
                    builder.Append(".*");
                }
                else
                {
                    builder.Append(Regex.Escape(resource[i].ToString()));
                }
            }

            return builder.ToString();
        }
    }
}
