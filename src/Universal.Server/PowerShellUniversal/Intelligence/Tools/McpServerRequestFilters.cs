/*
 * Wraps the MCP list and call handlers so that, on a request scoped to an MCP server, only tools
 * that McpServerRules allows for that server are visible or callable. TryGetScope decides the
 * scope. Its result is true with a server when HttpContext.Items holds one, and true with a null
 * server when the path is an MCP server URL but no server was stored, which hides every tool. With
 * no HTTP context, or a path that is not an MCP server URL, requests pass through untouched.
 */
using Microsoft.AspNetCore.Http;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using PowerShellUniversal.Models.Intelligence;
using McpServer = PowerShellUniversal.Models.Intelligence.McpServer;

namespace PowerShellUniversal.Intelligence.Tools;

internal static class McpServerRequestFilters
{
    public static McpRequestFilter<ListToolsRequestParams, ListToolsResult> ListTools { get; } =
        next => async (context, cancellationToken) =>
        {
            // Listing runs the inner handler first and then filters what it returned.
            var result = await next(context, cancellationToken).ConfigureAwait(false);
            if (!TryGetScope(context.Services, out var server))
            {
                return result;
            }

            result.Tools = server is null
                ? []
                : result.Tools.Where(x => McpServerRules.AllowsTool(server, x.Name)).ToList();

            return result;
        };

    public static McpRequestFilter<CallToolRequestParams, CallToolResult> CallTool { get; } =
        next => async (context, cancellationToken) =>
        {
            // The check runs before next, so a disallowed tool never executes; it is reported as
            // an unknown tool, the same as a tool that does not exist.
            if (TryGetScope(context.Services, out var server) && (server is null || !McpServerRules.AllowsTool(server, context.Params?.Name)))
            {
                throw new McpProtocolException($"Unknown tool: '{context.Params?.Name}'", McpErrorCode.InvalidParams);
            }

            return await next(context, cancellationToken).ConfigureAwait(false);
        };

    static bool TryGetScope(IServiceProvider? services, out McpServer? server)
    {
        server = null;
        var httpContext = services?.GetService(typeof(IHttpContextAccessor)) is IHttpContextAccessor accessor
            ? accessor.HttpContext
            : null;
        if (httpContext is null)
        {
            return false;
        }

        if (httpContext.Items.TryGetValue("PowerShellUniversal.McpServer", out var scope) && scope is McpServer resolvedServer)
        {
            server = resolvedServer;
            return true;
        }

        // Reaching here means no server was stored, so the scope exists only if the path matches,
        // and server stays null.
        return McpServerUrl.GetRelativeUrl(httpContext.Request.Path.Value) is not null;
    }
}
