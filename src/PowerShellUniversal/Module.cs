/*
 * Defines data-contract models for modules, extension commands, resource repositories, notebooks
 * and notifications. Module identity rests on name, version and path, and Notebook identity on its
 * name alone; each overrides Equals and GetHashCode to match, so sets and dictionaries treat
 * matching entries as one item. Notebook also computes a revision string by hashing its serialized
 * fields, so any change to those fields yields a different value. UniversalModule adds only the
 * Import-PSUModule serializer hint to Module. ResourceRepository and Notification are plain
 * property holders, and Notification links to related job, script, dashboard, license and identity
 * objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace PowerShellUniversal
{
    [DataContract]
    [ModelDescription("A PowerShell module discovered from the repository Modules directory and made available to scripts and environments.")]
    public class Module : INameModel, IModel, IDescriptionModel
    {
        public Module()
        {
        }

        /// <summary>
        /// Sets only the three fields that Equals and GetHashCode use; every other property keeps
        /// its default.
        /// </summary>
        public Module(string name, string version, string path)
        {
            Name = name;
            Version = version;
            Path = path;
        }

        [DataMember(Order = 1)]
        public long Id { get; set; }
        [DataMember(Order = 2)]
        [SerializerHint("Name")]
        public string Name { get; set; }
        [DataMember(Order = 3)]
        public string Path { get; set; }
        [DataMember(Order = 4)]
        [SerializerHint("Version")]
        public string Version { get; set; }
        [DataMember(Order = 5)]
        public string Environment { get; set; }
        [DataMember(Order = 6)]
        public bool ReadOnly { get; set; }
        [DataMember(Order = 7)]
        public string Content { get; set; }
        [DataMember(Order = 8)]
        public ModuleSource Source { get; set; }
        [DataMember(Order = 9)]
        [SerializerHint("Repository")]
        public string Repository { get; set; }
        [DataMember(Order = 10)]
        public bool Prerelease { get; set; }
        [DataMember(Order = 11)]
        public bool Extension { get; set; }
        [DataMember(Order = 12)]
        public string Description { get; set; }
        [DataMember(Order = 13)]
        public string Url { get; set; }
        [DataMember(Order = 14)]
        public long? Downloads { get; set; }
        [DataMember(Order = 15)]
        public bool IsLocal { get; set; }
        [DataMember(Order = 16)]
        public string ProjectUri { get; set; }
        [DataMember(Order = 17)]
        public string IconUri { get; set; }
        [DataMember(Order = 18)]
        public IList<string> Tags { get; set; }
        [DataMember(Order = 19)]
        public string UpdatedVersion { get; set; }
        [DataMember(Order = 20)]
        public string ManifestContent { get; set; }
        [DataMember(Order = 21)]
        public DateTime? LastUpdateCheck { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is not null unless something assigns null.
        /// </summary>
        [DataMember(Order = 22)]
        public IList<string> Dependencies { get; set; } = new List<string>();

        [DataMember(Order = 23)]
        public bool Loaded { get; set; }
        [DataMember(Order = 24)]
        public bool Licensed { get; set; }
        /// <summary>
        /// Excluded from JSON and from database mapping, and not a data member either, so it lives
        /// only on the in-memory object.
        /// </summary>
        [JsonIgnore]
        [NotMapped]
        public string PackageVersion { get; set; }
        /// <summary>
        /// Serialized as a data member but kept out of the database mapping.
        /// </summary>
        [DataMember(Order = 25)]
        [NotMapped]
        public string Revision { get; set; }

        [DataMember(Order =26)]
        public long? ComputerId { get; set; }

        public override bool Equals(object obj)
        {
            if(object.ReferenceEquals(this, obj))
            {
                return true;
            }
            else if (obj is Module module)
            {
                // Name is compared with EqualsIgnoreCase, Version exactly and Path with
                // EqualsIgnoreCase; a null Version or Path on the other module makes the result
                // false, so two modules both lacking a version are not equal.
                return module.Name.EqualsIgnoreCase(Name)
                    && (module.Version?.Equals(Version) ?? false)
                    && (module.Path?.EqualsIgnoreCase(Path) ?? false);
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            // Replaces null Name, Version and Path on the instance with empty strings before
            // hashing, so calling GetHashCode can change these properties.
            Name = Name ?? string.Empty;
            Version = Version ?? string.Empty;
            Path = Path ?? string.Empty;
            // Name and Path hash case-insensitively, matching their case-insensitive comparison in
            // Equals, while Version hashes with its own case-sensitive hash, matching its exact
            // comparison.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name)
                ^ Version.GetHashCode()
                ^ StringComparer.OrdinalIgnoreCase.GetHashCode(Path);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    [DataContract]
    public class ExtensionCommand
    {
        [DataMember(Order = 1)]
        public string Name { get; set; }
        [DataMember(Order = 2)]
        public string Module { get; set; }
        [DataMember(Order = 3)]
        public string DisplayName { get; set; }
        [DataMember(Order = 4)]
        public string Description { get; set; }
        [DataMember(Order = 5)]
        public string Category { get; set; }
    }


    /// <summary>
    /// Adds no members; it exists to carry the Import-PSUModule serializer hint on a Module.
    /// </summary>
    [SerializerHint("Import-PSUModule")]
    public class UniversalModule : Module
    {
        public UniversalModule() : base()
        {
            
        }
    }

    /// <summary>
    /// Describes a package repository by name, URL and trusted flag.
    /// </summary>
    public class ResourceRepository : IModel
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public bool Trusted { get; set; }
        public long Id { get; set; }
    }


    /// <summary>
    /// Notebook configuration entry whose identity is its name alone, with a content hash exposed
    /// through GetRevision.
    /// </summary>
    [DataContract]
    [SerializerHint("New-PSUNotebook")]
    [ModelDescription("An interactive Markdown document with PowerShell code blocks and a private execution session for each user.")]
    public class Notebook : IConfigurationNameModel, IConfigurationModel, INameModel, IDescriptionModel, ITaggable, IEnvironmental
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        [SerializerHint("Name")]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        [SerializerHint("Description")]
        public string Description { get; set; }

        [DataMember(Order = 4)]
        [SerializerHint("Content")]
        public string Content { get; set; }

        [DataMember(Order = 5)]
        [SerializerHint("Tags")]
        public IList<string> Tags { get; set; }

        [DataMember(Order = 6)]
        [SerializerHint("Environment")]
        public string Environment { get; set; }

        [DataMember(Order = 7)]
        [SerializerHint("Credential")]
        public string Credential { get; set; }

        [DataMember(Order = 8)]
        [SerializerHint("Computer")]
        public string Computer { get; set; }

        [DataMember(Order = 10)]
        [SerializerHint("Identity")]
        public string Identity { get; set; }

        [DataMember(Order = 11)]
        [SerializerHint("Role")]
        public IList<string> Role { get; set; }

        /// <summary>
        /// A second view over Role: the getter returns the same list, and the setter copies the
        /// sequence into a new list or stores null when given null.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> Roles
        {
            get
            {
                return Role;
            }
            set
            {
                Role = value?.ToList();
            }
        }

        [DataMember(Order = 12)]
        public bool ReadOnly { get; set; }
        [DataMember(Order = 13)]
        public string Module { get; set; }
        [DataMember(Order = 14)]
        public string Command { get; set; }
        [DataMember(Order = 15)]
        public string SourceModule { get; set; }
        [DataMember(Order = 16)]
        public string SourceModuleBase { get; set; }

        /// <summary>
        /// Serializes an anonymous object of the listed fields to JSON with Newtonsoft.Json,
        /// encodes it as UTF-8, hashes it with SHA-256 and returns the 32-byte digest as a
        /// 44-character Base64 string. Any change to one of these fields, including order changes
        /// inside Tags or Role, changes the result; the NotMapped Roles view is left out because it
        /// repeats Role.
        /// </summary>
        public string GetRevision()
        {
            using (var md5 = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    Id,
                    Name,
                    Description,
                    Content,
                    Tags,
                    Environment,
                    Credential,
                    Computer,
                    Identity,
                    Role,
                    ReadOnly,
                    Module,
                    Command,
                    SourceModule,
                    SourceModuleBase
                }));
                var hash = Convert.ToBase64String(md5.ComputeHash(bytes));

                return hash;
            }
        }

        public override bool Equals(object obj)
        {
            var item = obj as Notebook;
            // Two notebooks are equal when their names match ignoring case, and two null names
            // also compare equal.
            return item != null && string.Equals(Name, item.Name, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // Hashes a null name as the empty string, staying consistent with the case-insensitive
            // name comparison in Equals.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? string.Empty);
        }
    }

    /// <summary>
    /// Carries a notification's text, target URL, creator and level, an optional stack trace, a
    /// viewed flag and links to the job, script, dashboard, license or identity it relates to.
    /// </summary>
    [DataContract]
    public class Notification : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }
        [DataMember(Order = 2)]
        public string Title { get; set; }
        [DataMember(Order = 3)]
        public string Description { get; set; }
        [DataMember(Order = 4)]
        public string TargetUrl { get; set; }
        [DataMember(Order = 5)]
        public DateTime CreatedTime { get; set; }
        [DataMember(Order = 6)]
        public string CreatedBy { get; set; }
        [DataMember(Order = 7)]
        public Job Job { get; set; }
        [DataMember(Order = 8)]
        public Script Script { get; set; }
        [DataMember(Order = 9)]
        public Dashboard Dashboard { get; set; }
        [DataMember(Order = 10)]
        public License License { get; set; }
        [DataMember(Order = 11)]
        public Identity Identity { get; set; }
        [DataMember(Order = 12)]
        public NotificationLevel Level { get; set; }
        [DataMember(Order = 13)]
        public bool Viewed { get; set; }
        [DataMember(Order = 14)]
        public string StackTrace { get; set; }
    }
}
