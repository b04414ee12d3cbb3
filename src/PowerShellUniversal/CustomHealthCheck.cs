/*
 * Configuration model for a custom health check defined by a PowerShell script, with flags to
 * disable it on Unix, on Windows or entirely. SerializerHint ties the class to New-PSUHealthCheck,
 * maps the boolean flags to switch parameters and marks the script text as a ScriptBlock
 * parameter. Equality and hashing use only Name, ignoring case.
 */
using System;
using System.Collections;
using System.ComponentModel.DataAnnotations.Schema;
using System.Management.Automation;
using System.Runtime.Serialization;

namespace PowerShellUniversal;

[DataContract]
[SerializerHint("New-PSUHealthCheck", null)]
[ModelDescription("A custom health check that runs a PowerShell script to monitor system or application health.")]
public class CustomHealthCheck : IConfigurationModel, IDescriptionModel
{
    [DataMember(Order = 1)]
    public long Id { get; set; }

    [DataMember(Order = 2)]
    [SerializerHint(nameof(Name), null, false)]
    public string? Name { get; set; }

    [DataMember(Order = 3)]
    [SerializerHint(nameof(Description), null, false)]
    public string? Description { get; set; }

    [DataMember(Order = 4)]
    [SerializerHint(nameof(DisableUnix), typeof(SwitchParameter), false)]
    public bool DisableUnix { get; set; }

    [DataMember(Order = 5)]
    [SerializerHint(nameof(DisableWindows), typeof(SwitchParameter), false)]
    public bool DisableWindows { get; set; }

    [DataMember(Order = 6)]
    [SerializerHint(nameof(ScriptBlock), typeof(ScriptBlock), false)]
    public string? ScriptBlock { get; set; }

    /// <summary>
    /// Options is NotMapped and has no DataMember, so neither entity mapping nor data contract
    /// serialization includes it.
    /// </summary>
    [NotMapped]
    [SerializerHint("Options", null, false)]
    public Hashtable? Options { get; set; }

    [DataMember(Order = 7)]
    [SerializerHint(nameof(Disabled), typeof(SwitchParameter), false)]
    public bool Disabled { get; set; }

    /// <summary>
    /// BuiltIn takes Order 13, after the module fields, so its place in source differs from its
    /// serialized position.
    /// </summary>
    [DataMember(Order = 13)]
    public bool BuiltIn { get; set; }

    [DataMember(Order = 8)]
    public bool ReadOnly { get; set; }

    [DataMember(Order = 9)]
    public string? Module { get; set; }

    [DataMember(Order = 10)]
    public string? Command { get; set; }

    [DataMember(Order = 11)]
    public string? SourceModule { get; set; }
    [DataMember(Order = 12)]
    public string? SourceModuleBase { get; set; }

    public override bool Equals(object obj)
    {
        return obj is CustomHealthCheck h && h.Name.EqualsIgnoreCase(Name);
    }

    public override int GetHashCode()
    {
        // A null Name hashes to 0, so every check without a name falls into the same hash bucket.
        if( Name != null )
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }

        return 0;
    }
}
