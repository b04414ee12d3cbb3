/*
 * Builds one catalog of every tool: built-in ones from the MCP server options' tool collection and
 * custom ones from the AiTool table. Each becomes an McpToolInfo that records its source, whether
 * it needs authentication, and the roles it requires. Exposed names are kept unique with ordinal
 * comparison, and built-ins are added first, so they win any clash. Built-ins appear in ordinal
 * name order, followed by custom tools sorted case-insensitively.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;
using ModelContextProtocol.Server;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Services;

namespace PowerShellUniversal.Intelligence.Tools;

public class McpToolCatalog : IMcpToolCatalog
{
    IOptions<McpServerOptions> mcpOptions;
    IDatabase database;

    public McpToolCatalog(IOptions<McpServerOptions> mcpOptions, IDatabase database)
    {
        this.mcpOptions = mcpOptions;
        this.database = database;
    }

    public IReadOnlyList<McpToolInfo> GetTools()
    {
        var results = new List<McpToolInfo>();
        var names = new HashSet<string>(StringComparer.Ordinal);

        // The sort comes before deduplication, so among built-ins that share an exposed name, the
        // one first in ordinal order is kept.
        foreach (var tool in (mcpOptions.Value.ToolCollection?.ToArray() ?? [])
            .OrderBy(x => x.ProtocolTool.Name, StringComparer.Ordinal))
        {
            var info = CreateBuiltIn(tool);
            if (names.Add(info.ExposedName))
            {
                results.Add(info);
            }
        }

        var customTools = new List<McpToolInfo>();
        foreach (var tool in database.GetTable<AiTool>().ToList())
        {
            // Rows with a blank name are skipped before any name check.
            if (string.IsNullOrWhiteSpace(tool.Name))
            {
                continue;
            }

            var info = CreateCustom(tool);
            // A custom tool whose exposed name is already taken, including by a built-in, is
            // silently dropped.
            if (names.Add(info.ExposedName))
            {
                customTools.Add(info);
            }
        }

        // Custom tools are sorted on their own, so they always follow every built-in whatever
        // their names.
        results.AddRange(customTools.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase));
        return results;
    }

    static McpToolInfo CreateBuiltIn(McpServerTool tool)
    {
        var authorizeData = tool.Metadata.OfType<IAuthorizeData>().ToList();
        var allowAnonymous = tool.Metadata.OfType<IAllowAnonymous>().Any();
        // Authentication is required only when at least one authorize attribute exists and no
        // allow-anonymous marker is present.
        var requiresAuth = (authorizeData.Count > 0 && !allowAnonymous);
        return new McpToolInfo(
            tool.ProtocolTool.Name,
            tool.ProtocolTool.Description ?? string.Empty,
            McpToolSource.BuiltIn,
            requiresAuth,
            requiresAuth ? GetRoles(authorizeData) : [],
            true);
    }

    static McpToolInfo CreateCustom(AiTool aiTool)
    {
        return new McpToolInfo(
            aiTool.Name,
            aiTool.Description ?? string.Empty,
            McpToolSource.Custom,
            aiTool.Authenticated,
            aiTool.Authenticated
                ? (aiTool.Roles ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).ToList()
                : [],
            aiTool.Mcp);
    }

    /// <summary>
    /// Each attribute that names roles narrows the set to its intersection with the roles gathered
    /// so far, compared case-insensitively. Example: "Admin,Ops" and then "ops, Viewer" give
    /// [Admin, Ops], which narrows to [Ops]. Attributes with blank Roles are ignored. An empty
    /// result means either no attribute named roles or an empty intersection, and the returned list
    /// does not tell these apart.
    /// </summary>
    static IReadOnlyList<string> GetRoles(IEnumerable<IAuthorizeData> authorizeData)
    {
        List<string>? roles = null;
        foreach (var attribute in authorizeData)
        {
            if (string.IsNullOrWhiteSpace(attribute.Roles))
            {
                continue;
            }

            var attributeRoles = attribute.Roles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            roles = roles is null
                ? attributeRoles
                : roles.Where(x => attributeRoles.Contains(x, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        return roles ?? [];
    }
}
