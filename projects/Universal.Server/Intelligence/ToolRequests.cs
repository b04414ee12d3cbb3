using System.Text.Json;

namespace PowerShellUniversal.Intelligence.Mcp.Models;

/// <summary>
/// A call of a script-backed AI tool by its exposed (normalized) name, from an MCP client
/// (<see cref="Mcp"/>) or from an agent job (<see cref="ParentJobId"/> is the agent's job; -1, as in
/// JobContext, for none).
/// </summary>
public class CallToolRequest : IAuthenticatedRequest
{
    public string ToolName { get; set; }
    public Dictionary<string, JsonElement> Arguments { get; set; } = new();
    public bool Mcp { get; set; }
    public long ParentJobId { get; set; } = -1;
    public string UserIdentityName { get; set; }
    public List<string> UserRoles { get; set; } = new();
    public bool IsAuthenticated { get; set; }
}

/// <summary>
/// Lists the tools the caller may see (MCP clients only see tools marked for MCP).
/// </summary>
public class ListToolsRequest : IAuthenticatedRequest
{
    public bool Mcp { get; set; }
    public string UserIdentityName { get; set; }
    public List<string> UserRoles { get; set; } = new();
    public bool IsAuthenticated { get; set; }
}
