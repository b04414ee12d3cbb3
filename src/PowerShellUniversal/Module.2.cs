/*
 * Describes a PowerShell module and its package metadata, and defines module identity by name,
 * version and path. Equals and GetHashCode both use those three fields, and ToString shows the
 * name. ExtensionCommand is a separate serializable record describing a command. UniversalModule
 * adds only a different serializer hint to Module.
 */
namespace PowerShellUniversal;

[DataContract]
[ModelDescription("A PowerShell module discovered from the repository Modules directory and made available to scripts and environments.")]
public class Module : INameModel, IDescriptionModel
{
    public Module() { }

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
    /// Starts as an empty list, so a new module has no dependencies rather than null.
    /// </summary>
    [DataMember(Order = 22)]
    public IList<string> Dependencies { get; set; } = new List<string>();

    [DataMember(Order = 23)]
    public bool Loaded { get; set; }

    [DataMember(Order = 24)]
    public bool Licensed { get; set; }

    /// <summary>
    /// PackageVersion is neither mapped nor serialized to JSON. Revision is not mapped but remains
    /// in the data contract.
    /// </summary>
    [NotMapped]
    [JsonIgnore]
    public string PackageVersion { get; set; }

    [DataMember(Order = 25)]
    [NotMapped]
    public string Revision { get; set; }

    [DataMember(Order = 26)]
    public long? ComputerId { get; set; }

    public override bool Equals(object obj)
    {
        if (obj is Module module)
        {
            // Name and Path are compared through EqualsIgnoreCase, while Version uses
            // case-sensitive string equality. A null Version or Path on the other module makes the
            // result false.
            return module != null && module.Name.EqualsIgnoreCase(Name) && module.Version?.Equals(Version) == true && module.Path?.EqualsIgnoreCase(Path) == true;
        }

        return false;
    }

    public override int GetHashCode()
    {
        // Replaces a null Name, Version or Path with an empty string on the object itself before
        // hashing. The three string hashes are then combined with XOR.
        if (Name == null)
        {
            Name = string.Empty;
        }

        if (Version == null)
        {
            Version = string.Empty;
        }

        if (Path == null)
        {
            Path = string.Empty;
        }

        return Name.GetHashCode() ^ Version.GetHashCode() ^ Path.GetHashCode();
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

[SerializerHint("Import-PSUModule")]
public class UniversalModule : Module
{
    
}
