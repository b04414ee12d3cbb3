/*
 * Issue kinds for MCP servers, numbered from ToolNotFound = 0 to RolesRequireAuthentication = 4.
 */
namespace PowerShellUniversal.Models.Intelligence;

public enum McpServerIssueKind
{
    ToolNotFound,
    ToolNotMcpEnabled,
    AuthenticationRequired,
    RolesNotCovered,
    RolesRequireAuthentication,
}
