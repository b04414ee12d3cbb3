/*
 * Lists the available MCP tools as a read-only collection.
 */
using System.Collections.Generic;
using PowerShellUniversal.Models.Intelligence;

namespace PowerShellUniversal.Services;

public interface IMcpToolCatalog
{
    IReadOnlyList<McpToolInfo> GetTools();
}
