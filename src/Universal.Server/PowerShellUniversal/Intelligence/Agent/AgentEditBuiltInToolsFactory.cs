/*
 * Decides which built-in tools an agent editing session receives, from the user's roles, chat
 * permissions and the resource type being edited, and confines tool file paths to the resource's
 * scope folder. CreateTools first requires one of three roles. It then derives read and write
 * access from the chat/read and chat/write permissions, with write implying read, and adds tool
 * groups accordingly. ResolveScopedPath runs when the tool builder binds a path argument. It
 * normalizes the path, resolves it under the scope root when needed, and rejects rooted,
 * colon-bearing or escaping paths.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.AI;
using PowerShellUniversal.Intelligence.Mcp;
using PowerShellUniversal.Services;

namespace PowerShellUniversal.Intelligence.Agent;

internal sealed class AgentEditBuiltInToolsFactory : IAgentEditBuiltInToolsFactory
{
    private static readonly string[] BuiltInToolRoles = ["Administrator", "Operator", "App Editor"];

    private readonly BuiltInTools builtInTools;
    private readonly IPermissionHandler permissionHandler;

    public AgentEditBuiltInToolsFactory(BuiltInTools builtInTools, IPermissionHandler permissionHandler)
    {
        this.builtInTools = builtInTools;
        this.permissionHandler = permissionHandler;
    }

    public IReadOnlyCollection<AITool> CreateTools(AgentEditContext context, AgentEditRequest request)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(request);

        // Roles are matched case-insensitively. Without a matching role the result is empty and no
        // permission check runs.
        if (!request.UserRoles.Any(role => BuiltInToolRoles.Contains(role, StringComparer.OrdinalIgnoreCase)))
            return [];

        var toolBuilder = new AgentEditBuiltInToolBuilder(builtInTools, context, request);
        var tools = new List<AITool>();
        
        // Write implies read, so the read permission is checked only when write is not granted.
        var hasWrite = HasPermission(request, "write");
        var hasRead = hasWrite || HasPermission(request, "read");
        
        if (hasRead)
        {
            tools.Add(toolBuilder.Create(nameof(BuiltInTools.ListResourceTypes)));
            tools.Add(toolBuilder.CreateListResourcesTool());
            tools.Add(toolBuilder.Create(nameof(BuiltInTools.GetNotifications)));
            tools.Add(toolBuilder.CreateScopedPathTool(nameof(BuiltInTools.ListFiles), defaultToPrimaryFile: false));
            tools.Add(toolBuilder.CreateScopedPathTool(nameof(BuiltInTools.SearchFiles), defaultToPrimaryFile: false));
            tools.Add(toolBuilder.CreateScopedPathTool(nameof(BuiltInTools.SearchFileContent), defaultToPrimaryFile: false));
            tools.Add(toolBuilder.CreateScopedPathTool(nameof(BuiltInTools.GetFileContentAsync), defaultToPrimaryFile: true));
            tools.Add(toolBuilder.CreateCommandHelpTool());
        }

        if (hasWrite)
        {
            tools.Add(toolBuilder.CreateReloadResourceTool());
            tools.Add(toolBuilder.CreateScopedPathTool(nameof(BuiltInTools.SetFileContentAsync), defaultToPrimaryFile: true));
            tools.Add(toolBuilder.CreateScopedPathTool(nameof(BuiltInTools.NewFileSystemItem), defaultToPrimaryFile: false));
            tools.Add(toolBuilder.CreateScopedPathTool(nameof(BuiltInTools.MoveFileSystemItemAsync), defaultToPrimaryFile: false));
            tools.Add(toolBuilder.CreateScopedPathTool(nameof(BuiltInTools.DeleteFileSystemItem), defaultToPrimaryFile: false));
        }

        // The resource-specific groups need only read access: apps get endpoint invocation and
        // command listing, and portal.components get control search.
        if (hasRead && string.Equals(context.ResourceType, "apps", StringComparison.OrdinalIgnoreCase))
        {
            tools.Add(toolBuilder.CreateInvokeGetEndpointTool());
            tools.Add(toolBuilder.Create(nameof(BuiltInTools.ListAppCommands)));
        }

        if (hasRead && string.Equals(context.ResourceType, "portal.components", StringComparison.OrdinalIgnoreCase))
        {
            tools.Add(toolBuilder.Create(nameof(BuiltInTools.SearchAntDesignControls)));
        }

        return tools;
    }

    private bool HasPermission(AgentEditRequest request, string access)
    {
        // A null identity name is passed as an empty string.
        return permissionHandler.IsAuthorized(request.UserIdentityName ?? string.Empty, request.UserPermissions, $"chat/{access}");
    }

    /// <summary>
    /// Example with scope "apps/demo": "pages/home.ps1" is not inside the scope, so it becomes
    /// "apps/demo/pages/home.ps1", and "apps/demo/x.ps1" is kept as is. "../other" throws, even
    /// though it would land inside the scope once combined.
    /// </summary>
    internal static string ResolveScopedPath(AgentEditContext context, string? path, bool defaultToPrimaryFile)
    {
        try
        {
            var requestedPath = defaultToPrimaryFile ? context.PrimaryFilePath : context.ScopeRootPath;
            if (string.IsNullOrWhiteSpace(path) && defaultToPrimaryFile && string.IsNullOrWhiteSpace(requestedPath))
                throw new InvalidOperationException("A file path is required because the current resource context has no primary file.");

            // A blank path means the primary file or the scope root, depending on the flag.
            var candidate = string.IsNullOrWhiteSpace(path) ? requestedPath : path.Trim();

            var scopeRootPath = NormalizeRepositoryPath(context.ScopeRootPath);
            var resolvedPath = NormalizeRepositoryPath(candidate);
            // A path not already under the scope root is treated as relative to it. Combining a
            // normalized relative path with the root always yields a path under the root.
            if (!IsPathWithinScope(resolvedPath, scopeRootPath))
            {
                resolvedPath = NormalizeRepositoryPath(Path.Combine(scopeRootPath, resolvedPath));
            }

            if (!IsPathWithinScope(resolvedPath, scopeRootPath))
                throw new InvalidOperationException($"Path '{path}' is outside the current resource scope '{scopeRootPath}'.");

            return resolvedPath;
        }
        catch (InvalidOperationException ex) when (!ex.Message.Contains("outside the current resource scope", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Path '{path}' is outside the current resource scope '{context.ScopeRootPath}'.", ex);
        }
    }

    private static bool IsPathWithinScope(string candidate, string scopeRoot)
    {
        // An empty scope root accepts any path.
        if (string.IsNullOrWhiteSpace(scopeRoot))
            return true;

        // The separator is appended so that "apps/demo2" does not count as inside "apps/demo".
        return string.Equals(candidate, scopeRoot, StringComparison.OrdinalIgnoreCase) || candidate.StartsWith(scopeRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeRepositoryPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        var trimmed = path.Trim();
        // The colon check also rejects drive-qualified or scheme-like strings on platforms where
        // IsPathRooted would not flag them.
        if (Path.IsPathRooted(trimmed) || trimmed.Contains(':'))
            throw new InvalidOperationException("Only repository-relative paths are allowed.");

        // Both slash kinds split segments, and empty segments from "a//b" are dropped.
        // Path.Combine rejoins them with the platform separator, which IsPathWithinScope relies
        // on.
        var parts = trimmed.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var normalizedParts = new List<string>();

        foreach (var part in parts)
        {
            if (part == ".")
                continue;

            if (part == "..")
            {
                // ".." can only remove segments from this same path. For example, "a/../../x"
                // throws on the second "..".
                if (normalizedParts.Count == 0)
                    throw new InvalidOperationException("Path escapes the current resource scope.");

                normalizedParts.RemoveAt(normalizedParts.Count - 1);
                continue;
            }

            normalizedParts.Add(part);
        }

        return normalizedParts.Count == 0 ? string.Empty : Path.Combine(normalizedParts.ToArray());
    }
}
