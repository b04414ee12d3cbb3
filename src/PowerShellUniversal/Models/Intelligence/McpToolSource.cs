/*
 * Origin of an MCP tool, implicitly BuiltIn = 0 or Custom = 1.
 */
namespace PowerShellUniversal.Models.Intelligence;

public enum McpToolSource
{
    BuiltIn,
    Custom
}
