using Microsoft.Extensions.Localization;
using PowerShellUniversal.Models.Intelligence;

namespace PowerShellUniversal;

/// <summary>
/// Maps <see cref="McpServerIssue" /> diagnostics to localized, user-facing text. The Models layer
/// (and the gRPC serializer, which must stay culture-independent) carries issues as data only;
/// this helper is how the UI/compose pipeline turns them into language-specific warnings.
/// </summary>
internal static class McpServerIssueText
{
    public static string Describe(IStringLocalizer loc, McpServerIssue issue)
    {
        ArgumentNullException.ThrowIfNull(loc);
        ArgumentNullException.ThrowIfNull(issue);

        // Only RolesNotCoveredByTool passes Detail as a second format argument, so its resource
        // string may use {1}; the others take at most the tool name. A null Tool becomes an empty
        // argument rather than throwing. Unknown kinds fall back to the issue's own ToString,
        // which is not localized.
        return issue.Kind switch
        {
            McpServerIssueKind.ToolNotFound => loc["McpServerIssueToolNotFound", issue.Tool ?? string.Empty].Value,
            // The marker attribute is an implementation term (IMcpTool); say it in MCP terms instead.
            McpServerIssueKind.ToolNotMcpEnabled => loc["McpServerIssueToolNotMcpEnabled", issue.Tool ?? string.Empty].Value,
            McpServerIssueKind.AuthenticationRequired => loc["McpServerIssueAuthenticationRequired", issue.Tool ?? string.Empty].Value,
            McpServerIssueKind.RolesNotCovered => loc["McpServerIssueRolesNotCovered", issue.Tool ?? string.Empty, issue.Detail ?? string.Empty].Value,
            McpServerIssueKind.RolesRequireAuthentication => loc["McpServerIssueRolesRequireAuthentication"].Value,
            _ => issue.ToString(),
        };
    }

    public static IReadOnlyList<string> Describe(IStringLocalizer loc, IEnumerable<McpServerIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(loc);
        ArgumentNullException.ThrowIfNull(issues);

        // ToList evaluates eagerly, so every issue is described once, in input order; empty input
        // yields an empty list, and a null element throws.
        return issues.Select(issue => Describe(loc, issue)).ToList();
    }
}
