using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Management.Automation;
using System.Runtime.Serialization;

namespace PowerShellUniversal.Models.Intelligence;

/// <summary>
/// The sentinel endpoint type for custom MCP servers.
/// </summary>
public sealed class McpServerEndpointMetadata
{
    /// <summary>
    /// The constructor is private, so Instance is the only object of this type and can be compared
    /// by reference.
    /// </summary>
    private McpServerEndpointMetadata()
    {
    }

    /// <summary>
    /// The singleton metadata instance.
    /// </summary>
    public static McpServerEndpointMetadata Instance { get; } = new McpServerEndpointMetadata();
}

/// <summary>
/// Serialized as a data contract. Tool and Role are NotMapped views over Tools and Roles.
/// MaxNameLength is the limit for the Name part of the server URL. Equality and hashing use the
/// name alone, ignoring case.
/// </summary>
[DataContract]
[ModelDescription("A custom MCP server that exposes a selected set of built-in and custom AI tools at its own URL.")]
[SerializerHint("New-PSUMcpServer")]
public class McpServer : IConfigurationRequiredNameModel, IConfigurationModel
{
    /// <summary>
    /// The maximum length of the Name component of an MCP server URL.
    /// </summary>
    public const int MaxNameLength = 256;

    /// <summary>
    /// The id of the MCP server.
    /// </summary>
    [DataMember(Order = 01)]
    public long Id { get; set; }

    /// <summary>
    /// The name of the MCP server.
    /// </summary>
    [DataMember(Order = 02)]
    [SerializerHint("Name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// A description of what the MCP server contains.
    /// </summary>
    [DataMember(Order = 03)]
    [SerializerHint("Description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// The MCP endpoint URL for the server.
    /// </summary>
    [DataMember(Order = 04)]
    [SerializerHint("Url")]
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// The ordered, distinct identifiers of the tools exposed by the server.
    /// </summary>
    [DataMember(Order = 05)]
    [SerializerHint("Tool")]
    public List<string> Tools { get; set; } = new List<string>();

    /// <summary>
    /// The ordered, distinct identifiers of the tools exposed by the server.
    /// </summary>
    [NotMapped]
    public IEnumerable<string> Tool
    {
        // Returns Tools as stored, which is null only if Tools itself was set to null.
        get => Tools;
        // Stores a copy in the order given, and null becomes an empty list.
        set => Tools = (value == null ? null : new List<string>(value)) ?? new List<string>();
    }

    /// <summary>
    /// Specifies whether the tools require authentication.
    /// </summary>
    [DataMember(Order = 06)]
    [SerializerHint("Authenticated", typeof(SwitchParameter))]
    public bool Authenticated { get; set; }

    /// <summary>
    /// The roles that can use the tools.
    /// </summary>
    [DataMember(Order = 07)]
    [SerializerHint("Role")]
    public List<string> Roles { get; set; } = new List<string>();

    /// <summary>
    /// The roles that can use the tools.
    /// </summary>
    [NotMapped]
    public IEnumerable<string> Role
    {
        // Returns Roles as stored, which is null only if Roles itself was set to null.
        get => Roles;
        // Stores a copy of the sequence, and null becomes an empty list.
        set => Roles = (value == null ? null : new List<string>(value)) ?? new List<string>();
    }

    /// <summary>
    /// Specifies whether modifications can be tracked.
    /// </summary>
    [DataMember(Order = 08)]
    public bool ReadOnly { get; set; }

    /// <summary>
    /// The name of the source module.
    /// </summary>
    [DataMember(Order = 09)]
    public string Module { get; set; }

    /// <summary>
    /// The source module.
    /// </summary>
    [DataMember(Order = 10)]
    public string SourceModule { get; set; }

    /// <summary>
    /// The source module base.
    /// </summary>
    [DataMember(Order = 11)]
    public string SourceModuleBase { get; set; }

    /// <summary>
    /// The script that produced the MCP server.
    /// </summary>
    [DataMember(Order = 12)]
    public string Command { get; set; }

    /// <summary>
    /// Servers match by name only, ignoring case. Two servers with the same name but a different
    /// Url or different Tools are equal.
    /// </summary>
    public override bool Equals(object obj) => obj is McpServer server &&
        string.Equals(Name, server.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the same comparer as Equals and throws on a null Name.
    /// </summary>
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
}

/// <summary>
/// An issue found with the tool selection of an MCP server.
/// </summary>
public sealed class McpServerIssue
{
    /// <summary>
    /// Tool and Detail are optional. ToString uses Tool for the per-tool kinds, Detail only for
    /// RolesNotCovered, and neither for RolesRequireAuthentication. A kind with no message of its
    /// own prints its enum name. All three values are fixed once the issue is constructed.
    /// </summary>
    public McpServerIssue(McpServerIssueKind kind, string tool = null, string detail = null)
    {
        Kind = kind;
        Tool = tool;
        Detail = detail;
    }

    /// <summary>
    /// The kind of issue.
    /// </summary>
    public McpServerIssueKind Kind { get; }

    /// <summary>
    /// The tool identifier the issue applies to, when applicable.
    /// </summary>
    public string Tool { get; }

    /// <summary>
    /// Additional detail about the issue, such as conflicting role values.
    /// </summary>
    public string Detail { get; }

    /// <inheritdoc />
    public override string ToString() => Kind switch
    {
        McpServerIssueKind.ToolNotFound => $"Tool '{Tool}' was not found.",
        McpServerIssueKind.ToolNotMcpEnabled => $"Tool '{Tool}' is not enabled for MCP.",
        McpServerIssueKind.AuthenticationRequired => $"Tool '{Tool}' requires authentication, but the server does not.",
        McpServerIssueKind.RolesNotCovered => $"Tool '{Tool}' is limited to the roles {Detail}. This server also allows users outside those roles.",
        McpServerIssueKind.RolesRequireAuthentication => "The server has roles but does not require authentication.",
        _ => Kind.ToString()
    };
}
