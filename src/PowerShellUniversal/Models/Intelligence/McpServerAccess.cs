/*
 * Access outcome for an MCP server: Allowed, AuthenticationRequired or Forbidden, numbered 0 to 2.
 */
namespace PowerShellUniversal.Models.Intelligence;

public enum McpServerAccess
{
    Allowed,
    AuthenticationRequired,
    Forbidden
}
