/*
 * Gates requests to endpoints tagged with MCP server metadata and lets all other requests pass
 * straight through. For a tagged request, it finds the one configured MCP server whose URL matches
 * the request path. It then asks McpServerRules whether the caller's authentication state and role
 * claims allow access. If not, it answers 401, 403 or 404 with a JSON-RPC error body; on success,
 * it stores the matched server in HttpContext.Items and continues the pipeline.
 */
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using PowerShellUniversal;
using PowerShellUniversal.Models.Intelligence;

namespace Universal.Server.Middleware
{
    /// <summary>
    /// Authorizes requests made to configured MCP server endpoints, applying each server's rule for authentication and roles.
    /// </summary>
    public class McpServerMiddleware : IMiddleware
    {
        IDatabase db;
        ILogger<McpServerMiddleware> logger;

        public McpServerMiddleware(IDatabase database, ILogger<McpServerMiddleware> logger)
        {
            this.db = database;
            this.logger = logger;
        }

        public async Task InvokeAsync(HttpContext context, RequestDelegate next)
        {
            var endpoint = context.GetEndpoint();

            if (endpoint?.Metadata.GetMetadata<McpServerEndpointMetadata>() == null)
            {
                await next(context);
                return;
            }

            var url = McpServerUrl.GetRelativeUrl(context.Request.Path.Value);
            // The whole server table is loaded and then filtered in memory with
            // McpServerUrl.AreEqual, so matching follows that method's rules.
            var matches = db.GetTable<McpServer>().ToList()
                                                  .Where(x => McpServerUrl.AreEqual(x.Url, url))
                                                  .ToList();

            // Zero matches and several matches both end in the same 404, so a client cannot tell
            // an unknown URL from a duplicated one.
            if (matches.Count != 1)
            {
                // An ambiguous URL is rejected rather than guessed at.
                if (matches.Count > 1)
                    logger.LogWarning("{Count} MCP servers share the URL {Url}, so requests to it are rejected.", matches.Count, url);

                await WriteErrorAsync(context, StatusCodes.Status404NotFound, "MCP server not found.");
                return;
            }

            var server = matches[0];
            var user = context.User;
            var roles = user.FindAll(ClaimTypes.Role).Select(x => x.Value);

            var access = McpServerRules.Authorize(server, user.Identity?.IsAuthenticated == true, roles);

            if (access == McpServerAccess.AuthenticationRequired)
            {
                logger.LogDebug("MCP server {Server} requires authentication.", server.Name);

                // Tells the client that a bearer token will be accepted.
                context.Response.Headers[HeaderNames.WWWAuthenticate] = "Bearer";
                await WriteErrorAsync(context, StatusCodes.Status401Unauthorized, "Authentication is required to use this MCP server.");
                return;
            }

            if (access == McpServerAccess.Forbidden)
            {
                logger.LogDebug("The caller is not in a role that may use MCP server {Server}.", server.Name);
                await WriteErrorAsync(context, StatusCodes.Status403Forbidden, "You are not authorized to use this MCP server.");
                return;
            }

            // Later handlers can read the matched server under this key, which is set only after
            // both access checks pass.
            context.Items["PowerShellUniversal.McpServer"] = server;
            await next(context);
        }

        static Task WriteErrorAsync(HttpContext context, int statusCode, string message)
        {
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/json";

            // Serializing the message escapes its quotes and control characters. -32600 is the
            // JSON-RPC Invalid Request code, and id is null because no request id has been read.
            return context.Response.WriteAsync("{\"jsonrpc\":\"2.0\",\"error\":{\"code\":-32600,\"message\":" + JsonSerializer.Serialize(message) + "},\"id\":null}");
        }
    }
}
