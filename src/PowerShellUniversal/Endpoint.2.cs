/*
 * Describes one custom HTTP endpoint (URL, allowed methods, script or command, roles, tags and run
 * settings) for persistence and data-contract serialization. GetParts splits the URL into segments
 * and GetRegex builds a pattern from it, both lazily. Both results are cached in private fields
 * that the Url setter clears, so they are rebuilt after any URL change. NotMapped IEnumerable
 * properties wrap the IList properties. Equality matches URLs ignoring case and requires the other
 * endpoint's methods to be a subset of this one's.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Management.Automation;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace PowerShellUniversal
{
    [SerializerHint("New-PSUEndpoint")]
    [ModelDescription("A custom HTTP API endpoint backed by a PowerShell script.")]
    [DataContract]
    public class Endpoint : IConfigurationModel, IModel, IDescriptionModel, ITaggable, IEnvironmental
    {
        /// <summary>
        /// Caches derived from _url; each is null until first requested and is reset whenever Url
        /// is assigned.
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
                _url = value;
                _parts = null;
                _regEx = null;
            }
        }

        [DataMember(Order = 3)]
        [SerializerHint("Description")]
        [DisplayName("Description")]
        public string Description { get; set; }

        [SerializerHint("Method", new string[] { "GET" })]
        [DataMember(Order = 4)]
        public IList<string> Method { get; set; } = new List<string>();

        /// <summary>
        /// The setter copies the sequence into a new List, so later changes to the source don't
        /// reach Method; null stays null. Roles and ComputerGroups behave the same way.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> Methods
        {
            get => Method;
            set => Method = value == null ? null : new List<string>(value);
        }

        [SerializerHint("Endpoint", typeof(ScriptBlock))]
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

        [NotMapped]
        public IEnumerable<string> Roles
        {
            get => Role;
            set => Role = value == null ? null : new List<string>(value);
        }

        [SerializerHint("RegEx", typeof(SwitchParameter))]
        [DisplayName("RegEx")]
        [DataMember(Order = 8)]
        public bool RegEx { get; set; }

        /// <summary>
        /// True when RegEx is set or when the URL itself contains a named group such as
        /// "/user/(?&lt;id&gt;\d+)", so a pattern URL works without the flag.
        /// </summary>
        [NotMapped]
        public bool UsesRegexPattern => RegEx || HasImplicitRegexPattern(Url);

        [DataMember(Order = 9)]
        [SerializerHint("ErrorAction", ActionPreference.Stop)]
        [DisplayName("Error Action")]
        public ActionPreference ErrorAction { get; set; } = ActionPreference.Stop;

        [DataMember(Order = 10)]
        [DisplayName("Timeout")]
        [SerializerHint("Timeout", 0)]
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

        /// <summary>
        /// Unlike the other wrappers, assigning null yields an empty list instead of null.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> Tag
        {
            get => Tags;
            set => Tags = value == null ? new List<string>() : value.ToList();
        }

        [DataMember(Order = 16)]
        public bool ReadOnly { get; set; }
        
        [DataMember(Order = 17)]
        [SerializerHint("Documentation")]
        [DisplayName("Documentation")]
        public EndpointDocumentation Documentation { get; set; }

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

        [NotMapped]
        public IEnumerable<string> ComputerGroups
        {
            get => ComputerGroup;
            set => ComputerGroup = value == null ? null : new List<string>(value);
        }
      
        [NotMapped]
        public ExecutionEnvironment ExecutionEnvironment { get; set; }
        
        [DataMember(Order = 21)]
        [SerializerHint("AvailableInBranch")]
        public List<string> AvailableInBranch { get; set; } = new List<string>();

        [NotMapped]
        public IEnumerable<string> AvailableInBranches
        {
            get => AvailableInBranch;
            set => AvailableInBranch = value.ToList();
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

        [NotMapped]
        public IEnumerable<string> ExecutionRoles
        {
            get => ExecutionRole;
            // A List<string> argument is stored as the same instance, not copied, so later changes
            // to it show through; other sequences are copied with ToList.
            set => ExecutionRole = value == null ? null : value as List<string> ?? value.ToList();
        }

        [DataMember(Order = 25)]
        public string SourceModule { get; set; }

        [DataMember(Order = 26)]
        public string SourceModuleBase { get; set; }

        /// <summary>
        /// Key made of the URL and its methods; for example, Url "/user" with GET and POST gives
        /// "/user:GET|POST".
        /// </summary>
        public string GetLogId()
        {
            return Url + ":" + string.Join("|", Method);
        }

        /// <summary>
        /// Splits on '/', drops empty segments, and marks segments starting with ':' as variables;
        /// for example, "/user/:id/" gives ("user", fixed) and ("id", variable). The array is
        /// cached and the same instance is returned on every call, so callers share it. An empty or
        /// null URL returns an empty array without caching it.
        /// </summary>
        public Part[] GetParts()
        {
            if (_parts != null)
            {
                return _parts;
            }

            if (string.IsNullOrEmpty(Url))
            {
                return Array.Empty<Part>();
            }

            _parts = Url.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(m =>
                {
                    return new Part(m, m.StartsWith(":"));
                })
                .ToArray();


            return _parts;
        }

        public static bool HasImplicitRegexPattern(string url)
        {
            // Ordinal search for "(?<", the start of a .NET named capture group; null or blank
            // URLs never count.
            return !string.IsNullOrWhiteSpace(url) && url.IndexOf("(?<", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Returns null when the URL is not a pattern. Otherwise it builds the Regex once from the
        /// raw URL with default options and reuses it until Url changes. An invalid pattern makes
        /// the Regex constructor throw ArgumentException on every call, since nothing gets cached.
        /// </summary>
        public Regex GetRegex()
        {
            if (_regEx == null && UsesRegexPattern && Url != null)
            {
                _regEx = new Regex(this.Url);
            }

            return _regEx;
        }


        /// <summary>
        /// Matching is not symmetric. With this.Method [GET, POST] and other.Method [GET] on the
        /// same URL, this returns true, but the reverse call returns false because POST is missing.
        /// Method names are compared case-sensitively, while URLs ignore case.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Endpoint endpoint)
            {
                // One of the endpoints has no url or method set. Just return true.
                if (endpoint.Url == null || endpoint.Method == null || Url == null || Method == null)
                {
                    return true;
                }

                return endpoint.Url?.Equals(Url, StringComparison.OrdinalIgnoreCase) == true && endpoint.Method?.All(
                    m => Method?.Contains(m) == true) == true;
            }

            return false;
        }

        /// <summary>
        /// Hashes only the URL, ignoring case, so endpoints that differ only in their methods share
        /// a hash and Equals decides between them.
        /// </summary>
        public override int GetHashCode()
        {
            if (Url == null || Method == null)
            {
                return 0;
            }

            return StringComparer.OrdinalIgnoreCase.GetHashCode(Url);
        }

        /// <summary>
        /// For example, "(GET,POST) /user"; a null Method gives "() /user".
        /// </summary>
        public override string ToString()
        {
            var method = Method == null ? string.Empty : string.Join(",", Method);
            return $"({method}) {Url}";
        }
    }

    /// <summary>
    /// One URL segment produced by GetParts. For variables, every leading colon is stripped, so
    /// ":id" stores Value "id" with IsVariable true.
    /// </summary>
    public class Part
    {
        public Part(string value, bool isVariable)
        {
            Value = value;
            IsVariable = isVariable;

            if (isVariable)
            {
                Value = Value.TrimStart(':');
            }
        }

        public bool IsVariable { get; set; }

        public string Value { get; set; }

        public string Description { get; set; }
    }
}
