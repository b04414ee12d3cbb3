/*
 * Defines the service that lists and runs AI tools through Model Context Protocol result types.
 * LocalAiTool relies on CallToolAsync, reading the IsError flag and the text content blocks of the
 * result.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using UniversalAutomation;
using ModelContextProtocol.Protocol;
using PowerShellUniversal.Intelligence.Mcp.Models;

namespace PowerShellUniversal.Intelligence.Tools
{
    public interface IAiToolsService
    {
        System.Threading.Tasks.Task<ModelContextProtocol.Protocol.CallToolResult> CallToolAsync(PowerShellUniversal.Intelligence.Mcp.Models.CallToolRequest request, System.Threading.CancellationToken cancellationToken);

        System.Threading.Tasks.Task<ModelContextProtocol.Protocol.ListToolsResult> ListToolsAsync(PowerShellUniversal.Intelligence.Mcp.Models.ListToolsRequest request, System.Threading.CancellationToken cancellationToken);
    }
}
