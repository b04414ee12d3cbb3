/*
 * Configuration model for a named group of computers, with description, tags and module and
 * command source details. SerializerHint links the class to New-PSUComputerGroup and its
 * properties to parameters of that name. Equality and hashing use only Name, ignoring case, so two
 * groups whose names differ only in case count as the same group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Runtime.Serialization;

namespace PowerShellUniversal;

[DataContract]
[SerializerHint("New-PSUComputerGroup", null)]
[ModelDescription("A group of computers that can be targeted for script execution and management.")]
public class ComputerGroup: IConfigurationModel, IDescriptionModel
{
    [DataMember(Order = 1)]
    public long Id { get; set; }
    [DataMember(Order = 2)]
    [SerializerHint(nameof(Name), null, false)]
    public string Name { get; set; }
    [DataMember(Order = 3)]
    [SerializerHint(nameof(Description), null, false)]    
    public string Description { get; set; }
    [DataMember(Order = 4)]
    [SerializerHint(nameof(Tags), null, false)]
    public List<string> Tags { get; set; }
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public IEnumerable<string> Tag {
        get {
            return Tags;
        }
        set {
            if (value == null)
                Tags = null;
            else
                Tags = value.ToList();
        }
    }

    [DataMember(Order = 5)]
    public bool ReadOnly { get; set; }

    [DataMember(Order = 6)]
    public string? Module { get; set; }

    [DataMember(Order = 7)]
    public string? Command { get; set; }

    [DataMember(Order = 8)]
    public string? SourceModule { get; set; }
    [DataMember(Order = 9)]
    public string? SourceModuleBase { get; set; }

    public override bool Equals(object obj)
    {
        return obj is ComputerGroup p && Name.EqualsIgnoreCase(p.Name);
    }

    public override int GetHashCode()
    {
        // A null Name hashes to 0; otherwise case is ignored, so "Web" and "WEB" give the same
        // hash.
        return Name == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
    }

    public override string ToString()
    {
        return Name;
    }
}
