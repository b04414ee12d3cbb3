using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Services;
using Universal.Server.Middleware;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Intelligence.Tools;

/// <summary>
/// The AI part: the script-backed tools agents and MCP clients call, the tool catalog of the
/// console, and the MCP server at /api/v1/mcp (all tools) and /api/v1/mcp/{url} (a stored MCP
/// server's tools, for its callers only), and the repository files that define them.
/// </summary>
public static class IntelligenceServiceExtensions
{
    public static IServiceCollection AddIntelligenceServices(this IServiceCollection services)
    {
        // One limiter for the process, so the rate limit setting holds for all MCP calls.
        services.AddSingleton<McpToolRateLimiter>();
        services.AddTransient<IAiToolsService, AiToolsService>();
        services.AddTransient<IMcpToolCatalog, McpToolCatalog>();
        services.AddTransient<McpHandler>();
        services.AddTransient<McpServerMiddleware>();
        // The admin console's chat: an agent edits the resource the chat was opened on with the built-in tools.
        services.AddTransient<PowerShellUniversal.Intelligence.Mcp.BuiltInTools>();
        services.AddTransient<PowerShellUniversal.Intelligence.Agent.IAgentEditContextFactory, PowerShellUniversal.Intelligence.Agent.AgentEditContextFactory>();
        services.AddTransient<PowerShellUniversal.Intelligence.Agent.IAgentEditBuiltInToolsFactory, PowerShellUniversal.Intelligence.Agent.AgentEditBuiltInToolsFactory>();
        services.AddTransient<IAgentEditService, PowerShellUniversal.Intelligence.Agent.AgentEditService>();
        // The repository files of the agents, tools and MCP servers.
        services.AddTransient<IConfigurationScript, PowerShellUniversal.Intelligence.AgentsConfigurationScript>();
        services.AddTransient<IConfigurationScript>(provider => new ResourceConfigurationScript<AiTool>(provider, "tools.ps1"));
        services.AddTransient<IConfigurationScript>(provider => new ResourceConfigurationScript<PowerShellUniversal.Models.Intelligence.McpServer>(provider, "mcpServers.ps1"));
        // Stateless: each request runs its handler with that request's caller and path.
        services.AddMcpServer()
            .WithHttpTransport(options => options.Stateless = true)
            .WithListToolsHandler((request, cancellationToken) => request.Services!.GetRequiredService<McpHandler>().HandleListToolsAsync(request, cancellationToken))
            .WithCallToolHandler((request, cancellationToken) => request.Services!.GetRequiredService<McpHandler>().HandleCallToolAsync(request, cancellationToken))
            .WithRequestFilters(filters => filters.AddListToolsFilter(McpServerRequestFilters.ListTools).AddCallToolFilter(McpServerRequestFilters.CallTool));
        return services;
    }

    public static WebApplication MapIntelligence(this WebApplication app)
    {
        app.UseMiddleware<McpServerMiddleware>();
        app.MapMcp(McpServerUrl.RootPath);
        app.MapMcp(McpServerUrl.RootPath + "/{**url}").WithMetadata(McpServerEndpointMetadata.Instance);
        return app;
    }
}
