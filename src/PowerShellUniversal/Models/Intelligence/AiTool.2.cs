/*
 * Describes a tool that AI agents can call. It holds a script path and an Mcp flag, authentication
 * and role settings, a target environment or computer, a wait timeout and fields for its module
 * origin. Members are serialized in DataMember order, and equality rests on Name alone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using PowerShellUniversal.Components;

namespace PowerShellUniversal.Models.Intelligence;

[SerializerHint("New-PSUAiTool")]
[ModelDescription("A tool that can be used by AI agents to execute PowerShell scripts or connect to MCP servers.")]
[DataContract]
public class AiTool : IConfigurationRequiredNameModel, IConfigurationModel, IModel, IRequiredNameModel, IDescriptionModel
{
    /// <summary>
    /// Seeds DefaultMaxWaitTimeoutSeconds, so a new tool's value is 30 until set.
    /// </summary>
    public const int DefaultMaxWaitTimeoutSecondsValue = 30;

    [DataMember( Order = 1 )]
    public long Id { get; set; }

    [DataMember( Order = 2 )]
    [SerializerHint( "Name" )]
    public string Name { get; set; } = string.Empty;

    [DataMember( Order = 3 )]
    [SerializerHint( "Description" )]
    public string Description { get; set; } = string.Empty;

    [DataMember( Order = 4 )]
    [SerializerHint( "Authenticated", typeof( System.Management.Automation.SwitchParameter ) )]
    public bool Authenticated { get; set; }

    [DataMember( Order = 5 )]
    [SerializerHint( "Role" )]
    public List<string> Roles { get; set; } = new();

    [NotMapped]
    public IEnumerable<string> Role { get => this.Roles; set => this.Roles = value == null ? new List<string>() : new List<string>( value ); }

    [DataMember( Order = 6 )]
    [SerializerHint( "ScriptFullPath" )]
    public string ScriptFullPath { get; set; } = string.Empty;

    [DataMember( Order = 7 )]
    [SerializerHint( "Mcp", typeof( System.Management.Automation.SwitchParameter ) )]
    public bool Mcp { get; set; }

    [DataMember( Order = 8 )]
    [SerializerHint( "DefaultMaxWaitTimeoutSeconds" )]
    public int DefaultMaxWaitTimeoutSeconds { get; set; } = DefaultMaxWaitTimeoutSecondsValue;

    [DataMember( Order = 9 )]
    [SerializerHint( "Environment" )]
    public string? Environment { get; set; }

    [DataMember( Order = 10 )]
    [SerializerHint( "Computer" )]
    public string? Computer { get; set; }

    [DataMember( Order = 11 )]
    public bool ReadOnly { get; set; }

    [DataMember( Order = 12 )]
    public string? Module { get; set; }

    [DataMember( Order = 13 )]
    public string? SourceModule { get; set; }

    [DataMember( Order = 14 )]
    public string? SourceModuleBase { get; set; }

    [DataMember( Order = 15 )]
    public string? Command { get; set; }

    public override bool Equals(object? obj)
    {
        if (obj is AiTool other)
        {
            // Compares Name ordinally and ignores case, so "GetUser" equals "getuser". Id and
            // every other field are ignored. GetHashCode uses the same comparer, so hashed
            // collections treat such tools as one.
            return string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    public override int GetHashCode()
    {
        return StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
    }
}
