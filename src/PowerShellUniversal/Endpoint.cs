/*
 * Describes an HTTP API endpoint served by a PowerShell script, with its URL, allowed methods,
 * security, execution and documentation settings. The URL is interpreted lazily: GetParts splits
 * it into literal and variable segments, and GetRegex compiles it as a pattern when RegEx is set
 * or it contains a named group. Both results are cached in private fields that the Url setter
 * clears. Several plural IEnumerable properties are unmapped views over the stored list
 * properties. Equality and hashing compare the URL without regard to case.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management.Automation;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace PowerShellUniversal
{
    [SerializerHint("New-PSUEndpoint")]
    [ModelDescription("A custom HTTP API endpoint backed by a PowerShell script.")]
    [DataContract]
    public class Endpoint : IConfigurationModel, IDescriptionModel, ITaggable, IEnvironmental
    {
        /// <summary>
        /// Caches filled by GetParts and GetRegex; they are valid only for the current _url.
        /// </summary>
        private string _url;
        private Part[] _parts;
        private Regex _regEx;

        [DataMember(Order = 1)]
        public long Id { get; set; }

        [SerializerHint("Url")]
        [DataMember(Order = 2)]
        public string Url
        {
            get => _url;
            set
            {
                // Clearing both caches here keeps GetParts and GetRegex from returning results
                // built from a previous URL.
                _url = value;
                _parts = null;
                _regEx = null;
            }
        }

        [DataMember(Order = 3)]
        [SerializerHint("Description")]
        [DisplayName("Description")]
        public string Description { get; set; }

        [SerializerHint("Method", new[] { "GET" })]
        [DataMember(Order = 4)]
        public IList<string> Method { get; set; } = new List<string>();

        /// <summary>
        /// Unmapped alias over Method. Assigning copies the sequence into a new List, so later
        /// changes to the source do not reach the endpoint, and null sets Method to null.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public IEnumerable<string> Methods { 
            get => Method;
            set 
            {
                Method = value == null ? null : new List<string>(value);
            }
        }

        [SerializerHint("Endpoint", typeof(System.Management.Automation.ScriptBlock))]
        [DataMember(Order = 5)]
        public string ScriptBlock { get; set; }

        [SerializerHint("Authentication", typeof(SwitchParameter))]
        [DisplayName("Authentication")]
        [DataMember(Order = 6)]
        public bool Authentication { get; set; }

        [SerializerHint("Role")]
        [DisplayName("Roles")]
        [DataMember(Order = 7)]
        public IList<string> Role { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public IEnumerable<string> Roles
        {
            get => Role;
            set
            {
                Role = value == null ? null : new List<string>(value);
            }
        }

        [SerializerHint("RegEx", typeof(SwitchParameter))]
        [DisplayName("RegEx")]
        [DataMember(Order = 8)]
        public bool RegEx { get; set; }

        /// <summary>
        /// True through the explicit flag or because the URL contains a named capture group, e.g.
        /// "/user/(?&lt;id&gt;\d+)".
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool UsesRegexPattern => RegEx || HasImplicitRegexPattern(Url);

        [SerializerHint("ErrorAction", ActionPreference.Stop)]
        [DisplayName("Error Action")]
        [DataMember(Order = 9)]
        public ActionPreference ErrorAction { get; set; } = ActionPreference.Stop;

        [DisplayName("Timeout")]
        [SerializerHint("Timeout", 0)]
        [DataMember(Order = 10)]
        public int Timeout { get; set; }

        [SerializerHint("Path")]
        [DisplayName("Path")]
        [DataMember(Order = 11)]
        public string Path { get; set; }

        [SerializerHint("Environment")]
        [DisplayName("Environment")]
        [DataMember(Order = 12)]
        public string Environment { get; set; }

        [DataMember(Order = 13)]
        public string FullPath { get; set; }

        [SerializerHint("PersistentLog", typeof(SwitchParameter))]
        [DataMember(Order = 14)]
        public bool PersistentLog { get; set; }

        [SerializerHint("Tag")]
        [DataMember(Order = 15)]
        [DisplayName("Tags")]
        public IList<string> Tags { get; set; } = new List<string>();

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public IEnumerable<string> Tag
        {
            get => Tags;
            set
            {
                // Unlike the other aliases, null becomes an empty list here, so Tags cannot be set
                // to null through this property.
                Tags = value == null ? new List<string>() : value.ToList();
            }
        }

        [DataMember(Order = 16)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 17)]
        [SerializerHint("Documentation")]
        [DisplayName("Documentation")]
        public EndpointDocumentation Documentation { get; set; }

        /// <summary>
        /// Has no DataMember, so data contract serialization leaves it out.
        /// </summary>
        public long? DocumentationId { get; set; }

        [DataMember(Order = 18)]
        [SerializerHint("Module")]
        public string Module { get; set; }

        [DataMember(Order = 19)]
        [SerializerHint("Command")]
        public string Command { get; set; }

        [DataMember(Order = 20)]
        [SerializerHint("ComputerGroup")]
        [DisplayName("Computer Groups")]
        public IList<string> ComputerGroup { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public IEnumerable<string> ComputerGroups
        {
            get => ComputerGroup;
            set
            {
                ComputerGroup = value == null ? null : new List<string>(value);
            }
        }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public ExecutionEnvironment ExecutionEnvironment { get; set; }

        [DataMember(Order = 21)]
        [SerializerHint("AvailableInBranch")]
        public List<string> AvailableInBranch { get; set; } = new List<string>();

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public IEnumerable<string> AvailableInBranches
        {
            get => AvailableInBranch;
            set
            {
                AvailableInBranch = value == null ? null : value.ToList();
            }
        }

        [DataMember(Order = 22)]
        [SerializerHint("Credential")]
        public string Credential { get; set; }

        [DataMember(Order = 23)]
        [SerializerHint("Disabled", typeof(SwitchParameter))]
        public bool Disabled { get; set; }

        [DataMember(Order = 24)]
        [SerializerHint("ExecutionRole")]
        public IList<string> ExecutionRole { get; set; } = new List<string>();

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public IEnumerable<string> ExecutionRoles
        {
            get => ExecutionRole;
            set
            {
                // A List<string> argument is stored as is, so the endpoint shares that instance
                // with the caller; other sequences are copied.
                ExecutionRole = value == null
                    ? null
                    : value as List<string> ?? value.ToList();
            }
        }

        [DataMember(Order = 25)]
        public string SourceModule { get; set; }

        [DataMember(Order = 26)]
        public string SourceModuleBase { get; set; }

        /// <summary>
        /// Array.AsReadOnly wraps the array so callers cannot change the supported set.
        /// </summary>
        public static IReadOnlyList<string> SupportedMethods { get; } =
            Array.AsReadOnly(new[] { "GET", "HEAD", "POST", "PUT", "DELETE", "PATCH", "OPTIONS" });

        public void ValidateMethods()
        {
            // A null Method is treated as empty and passes. Comparison ignores case, so "get" is
            // accepted, while the first unsupported entry, e.g. "TRACE", throws.
            foreach (var method in Method ?? new List<string>())
            {
                if (!SupportedMethods.Contains(method, StringComparer.OrdinalIgnoreCase))
                {
                    throw new System.ArgumentException($"Unsupported HTTP method '{method}'. Supported methods: {string.Join(", ", SupportedMethods)}.");
                }
            }
        }

        public string GetLogId()
        {
            // Example: Url "/users" with GET and POST gives "/users:GET|POST"; a null Method gives
            // "/users:".
            return Url + ":" + string.Join("|", Method ?? new List<string>());
        }

        public Part[] GetParts()
        {
            if (_parts != null)
                return _parts;

            // A null or empty URL returns a fresh empty array without caching it, so the next call
            // checks again.
            if (string.IsNullOrEmpty(Url))
                return System.Array.Empty<Part>();

            // Example: "/user/:id/" drops the empty pieces around the slashes and yields a literal
            // Part "user" and a variable Part whose Value is "id".
            _parts = Url?.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(m =>
            {
                return new Part(m, m.StartsWith(":"));
            }).ToArray();

            return _parts;
        }

        public static bool HasImplicitRegexPattern(string url)
        {
            // Ordinal search for the named-group opener "(?<"; null, empty or whitespace URLs
            // never count as implicit patterns.
            return !string.IsNullOrWhiteSpace(url) && url.IndexOf("(?<", StringComparison.Ordinal) >= 0;
        }

        public Regex GetRegex()
        {
            // Built on the first call for pattern URLs only; otherwise null is returned. An
            // invalid pattern makes the Regex constructor throw ArgumentException.
            if (_regEx == null && UsesRegexPattern && Url != null)
            {
                _regEx = new Regex(Url);
            }

            return _regEx;
        }

        public override bool Equals(object obj)
        {
            // Methods are checked with the list's own Contains, which is case-sensitive, and every
            // method of the other endpoint must appear in this one. For example, "/Users" with GET
            // matches "/users" with GET and POST.
            if (obj is Endpoint endpoint)
            {
                if (endpoint.Url == null || endpoint.Method == null || this.Url == null || this.Method == null)
                {
                    return true;
                }

                // Endpoint urls are case-insensitive
                return endpoint.Url?.Equals(Url, System.StringComparison.OrdinalIgnoreCase) == true && endpoint.Method?.All(m => this.Method?.Contains(m) == true) == true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Only the URL feeds the hash, ignoring case, which matches the URL comparison in
            // Equals; method lists do not affect it.
            if (this.Url == null || this.Method == null)
            {
                return 0;
            }

            return StringComparer.OrdinalIgnoreCase.GetHashCode(this.Url);
        }

        public override string ToString()
        {
            // Example: GET and POST with Url "/users" render as "(GET,POST) /users".
            var method = Method == null
                ? string.Empty
                : string.Join(",", Method);

            return $"({method}) {Url}";
        }
    }

    /// <summary>
    /// One URL segment; a variable segment is written with a leading colon in the URL and stored
    /// without it.
    /// </summary>
    public class Part
    {
        public Part(string value, bool isVariable)
        {
            Value = value;
            IsVariable = isVariable;

            if (isVariable)
            {
                // TrimStart removes every leading colon, so "::id" also becomes "id".
                Value = Value.TrimStart(':');
            }
        }

        public bool IsVariable { get; set; }
        public string Value { get; set; }
        public string Description { get; set; }
    }
}
