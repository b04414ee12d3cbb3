/*
 * Turns MCP tool requests into the service's own call and list requests and forwards them to
 * IAiToolsService, returning its results unchanged. Both handlers describe the caller the same way
 * from the current HTTP user: an authentication flag, the identity name, the values of role
 * claims, and Mcp set to true. Authorization and tool selection are left to the service.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using PowerShellUniversal.Intelligence.Mcp.Models;
using PowerShellUniversal.Models;
using PowerShellUniversal.Models.Intelligence;
using System.Security.Claims;
using PowerShellUniversal.Services;

namespace PowerShellUniversal.Intelligence.Tools;

public class McpHandler
{
    IAiToolsService aiToolsService;
    IHttpContextAccessor httpContextAccessor;

    public McpHandler(IAiToolsService aiToolsService, ILogger<McpHandler> logger, IHttpContextAccessor httpContextAccessor)
    {
        this.aiToolsService = aiToolsService;
        this.httpContextAccessor = httpContextAccessor;
    }

    public async ValueTask<CallToolResult> HandleCallToolAsync(RequestContext<CallToolRequestParams> requestContext, CancellationToken cancellation)
    {
        // HttpContext can be null when there is no current request; the caller is then treated as
        // unauthenticated, with no name and no roles.
        var user = httpContextAccessor.HttpContext?.User;

        var callToolRequest = new CallToolRequest()
        {
            ToolName = requestContext.Params?.Name ?? string.Empty,
            Arguments = requestContext.Params?.Arguments?.ToDictionary(key => key.Key, value => value.Value) ?? new(),
            IsAuthenticated = user?.Identity?.IsAuthenticated ?? false,
            UserIdentityName = user?.Identity?.Name,
            Mcp = true,
            UserRoles = user?.Claims.Where(c => c.Type == ClaimTypes.Role).Select(c => c.Value).ToList() ?? new()
        };
        return await aiToolsService.CallToolAsync(callToolRequest, cancellation);
    }

    public async ValueTask<ListToolsResult> HandleListToolsAsync(RequestContext<ListToolsRequestParams> request, CancellationToken cancellationToken)
    {
        var user = httpContextAccessor.HttpContext?.User;
        // No tool name or arguments are needed here; listing depends only on who the caller is.
        var listToolsRequest = new ListToolsRequest()
        {
            IsAuthenticated = user?.Identity?.IsAuthenticated ?? false,
            UserIdentityName = user?.Identity?.Name,
            Mcp = true,
            UserRoles = user?.Claims.Where(c => c.Type == ClaimTypes.Role).Select(c => c.Value).ToList() ?? new()
        };
        return await aiToolsService.ListToolsAsync(listToolsRequest, cancellationToken);
    }
}
