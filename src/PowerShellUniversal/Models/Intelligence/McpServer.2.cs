using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace PowerShellUniversal.Models.Intelligence
{
    /// <summary>
    /// A custom Model Context Protocol (MCP) server. It gets its own URL and
    /// exposes a selected subset of tools. Security is enforced per server.
    /// </summary>
    [SerializerHint("New-PSUMcpServer")]
    [ModelDescription("A custom MCP server that exposes a selected set of built-in and custom AI tools at its own URL.")]
    [System.Runtime.Serialization.DataContract]
    public class McpServer : IConfigurationRequiredNameModel
    {
        public const int MaxNameLength = 256;

        [DataMember(Order = 1)]
        public long Id { get; set; }

        /// <summary>The server's unique name (required).</summary>
        [SerializerHint("Name")]
        [DataMember(Order = 2)]
        public string Name { get; set; } = String.Empty;

        /// <summary>Defaults to an empty string when not explicitly set.</summary>
        [SerializerHint("Description")]
        [DataMember(Order = 3)]
        public string Description { get; set; } = String.Empty;

        /// <summary>
        /// Defaults to an empty string when not explicitly set. The endpoint is
        /// served at <c>/api/v1/mcp/{Url}</c>. See <see cref="McpServerUrl.IsValid"/>.
        /// </summary>
        [SerializerHint("Url")]
        [DataMember(Order = 4)]
        public string Url { get; set; } = String.Empty;

        /// <summary>
        /// The tool names this server offers. Defaults to an empty list
        /// when not explicitly set.
        /// </summary>
        [SerializerHint("Tool")]
        [DataMember(Order = 5)]
        public List<string> Tools { get; set; } = new List<string>();

        /// <summary>
        /// A PowerShell-friendly view of Tools. The setter copies the input into a new list and
        /// turns null into an empty list, so later changes to the caller's sequence do not reach
        /// this server.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> Tool
        {
            get
            {
                return Tools;
            }
            set
            {
                Tools = value == null ? new List<string>() : new List<string>(value);
            }
        }

        /// <summary>When set, requests to this server's endpoint require authentication.</summary>
        [SerializerHint("Authenticated", typeof(System.Management.Automation.SwitchParameter))]
        [DataMember(Order = 6)]
        public bool Authenticated { get; set; }

        /// <summary>
        /// Defaults to an empty list when not explicitly set.
        /// </summary>
        [SerializerHint("Role")]
        [DataMember(Order = 7)]
        public List<string> Roles { get; set; } = new List<string>();

        /// <summary>
        /// Same copy-on-set view over Roles as Tool over Tools.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> Role
        {
            get
            {
                return Roles;
            }
            set
            {
                Roles = value == null ? new List<string>() : new List<string>(value);
            }
        }

        [DataMember(Order = 8)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 9)]
        public string Module { get; set; }

        [DataMember(Order = 10)]
        public string SourceModule { get; set; }

        [DataMember(Order = 11)]
        public string SourceModuleBase { get; set; }

        [DataMember(Order = 12)]
        public string Command { get; set; }

        /// <summary>
        /// Identity is the name alone, compared without regard to case, so two servers with
        /// different URLs or tools but names "A" and "a" are equal. GetHashCode uses the same
        /// comparer to stay consistent with this.
        /// </summary>
        public override bool Equals(object obj)
        {
            var server = obj as McpServer;
            if (server == null)
            {
                return false;
            }
            return string.Equals(Name, server.Name, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // Throws if Name is null; the property starts as an empty string, but a setter or
            // deserializer can still set it to null.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }
    }

    /// <summary>
    /// Marks endpoints that belong to custom MCP servers.
    /// </summary>
    public sealed class McpServerEndpointMetadata
    {
        /// <summary>
        /// The private constructor keeps Instance as the only value, so endpoints can be tested for
        /// it by reference.
        /// </summary>
        private McpServerEndpointMetadata() { }

        /// <summary>
        /// The single shared marker instance.
        /// </summary>
        public static McpServerEndpointMetadata Instance { get; } = new McpServerEndpointMetadata();
    }

    /// <summary>
    /// A single reason a saved <see cref="McpServer"/> is unusable or
    /// incompatible with one of its tools. Issues about the server as a whole
    /// (not a specific tool) have <see cref="Tool"/> set to <c>null</c>.
    /// </summary>
    public sealed class McpServerIssue
    {
        public McpServerIssue(McpServerIssueKind kind, string tool = null, string detail = null)
        {
            Kind = kind;
            Tool = tool;
            Detail = detail;
        }

        public McpServerIssueKind Kind { get; }
        public string Tool { get; }
        public string Detail { get; }

        public override string ToString()
        {
            switch (Kind)
            {
                case McpServerIssueKind.ToolNotFound:
                    return $"Tool '{Tool}' was not found.";
                case McpServerIssueKind.ToolNotMcpEnabled:
                    return $"Tool '{Tool}' is not enabled for MCP.";
                case McpServerIssueKind.AuthenticationRequired:
                    return $"Tool '{Tool}' requires authentication, but the server does not.";
                case McpServerIssueKind.RolesNotCovered:
                    // Detail holds the tool's roles joined with ", ".
                    return $"Tool '{Tool}' is limited to the roles {Detail}. This server also allows users outside those roles.";
                case McpServerIssueKind.RolesRequireAuthentication:
                    return "The server has roles but does not require authentication.";
                default:
                    return Kind.ToString();
            }
        }
    }

    /// <summary>
    /// The security and compatibility rules for a custom MCP server.
    /// </summary>
    public static class McpServerRules
    {
        public const string HttpContextItemKey = "PowerShellUniversal.McpServer";

        /// <summary>
        /// A server requires authentication implicitly whenever it has any
        /// roles, even if <see cref="McpServer.Authenticated"/> is false.
        /// </summary>
        public static bool RequiresAuthentication(McpServer server)
        {
            if (server == null)
            {
                throw new ArgumentNullException(nameof(server));
            }
            return server.Authenticated || Safe(server.Roles).Count > 0;
        }

        /// <summary>
        /// Checks run in order: open server, then sign-in, then role overlap. One shared role,
        /// compared without regard to case, is enough. A null userRoles list is treated as holding
        /// no roles, which gives Forbidden whenever the server has roles.
        /// </summary>
        public static McpServerAccess Authorize(McpServer server, bool isAuthenticated, IEnumerable<string> userRoles)
        {
            if (!RequiresAuthentication(server))
            {
                return McpServerAccess.Allowed;
            }
            if (!isAuthenticated)
            {
                return McpServerAccess.AuthenticationRequired;
            }
            var serverRoles = Safe(server.Roles);
            // Reached only when Authenticated is true and there are no roles: any signed-in caller
            // is allowed.
            if (serverRoles.Count == 0)
            {
                return McpServerAccess.Allowed;
            }
            if (userRoles != null)
            {
                foreach (var userRole in userRoles)
                {
                    if (ContainsRole(serverRoles, userRole))
                    {
                        return McpServerAccess.Allowed;
                    }
                }
            }
            return McpServerAccess.Forbidden;
        }

        public static bool AllowsTool(McpServer server, string exposedName)
        {
            if (server == null)
            {
                throw new ArgumentNullException(nameof(server));
            }
            // A blank name could otherwise match a blank server entry, because Normalize turns
            // that entry into an empty string.
            if (string.IsNullOrWhiteSpace(exposedName))
            {
                return false;
            }
            foreach (var tool in Safe(server.Tools))
            {
                // The server's entries are normalized before they are compared, while exposedName
                // is compared as given, so the caller must pass the already normalized wire name.
                // The match is case-sensitive, unlike roles and URLs.
                if (string.Equals(McpToolNames.Normalize(tool), exposedName, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// <paramref name="tool"/> is <c>null</c> when the entry was not found
        /// in the catalog at all.
        /// </summary>
        public static McpServerIssue GetToolIssue(McpServer server, string entry, McpToolInfo tool)
        {
            if (server == null)
            {
                throw new ArgumentNullException(nameof(server));
            }
            if (tool == null)
            {
                return new McpServerIssue(McpServerIssueKind.ToolNotFound, tool: entry);
            }
            if (!tool.McpEnabled)
            {
                return new McpServerIssue(McpServerIssueKind.ToolNotMcpEnabled, tool: entry);
            }
            // Authentication counts as required when the server has roles, even if Authenticated
            // is false.
            if (tool.RequiresAuthentication && !RequiresAuthentication(server))
            {
                return new McpServerIssue(McpServerIssueKind.AuthenticationRequired, tool: entry);
            }
            // A tool with no roles is open to any caller and never fails this check. A tool with
            // roles fails if the server has no roles, or grants any role the tool lacks; for
            // example, tool roles {Admin} with server roles {Admin, User} fail, because a User
            // could reach the tool.
            if (tool.Roles.Count > 0 && !RolesCovered(server, tool))
            {
                return new McpServerIssue(McpServerIssueKind.RolesNotCovered, tool: entry, detail: String.Join(", ", tool.Roles));
            }
            return null;
        }

        public static IReadOnlyList<McpServerIssue> Validate(McpServer server, IEnumerable<McpToolInfo> catalog)
        {
            if (server == null)
            {
                throw new ArgumentNullException(nameof(server));
            }
            if (catalog == null)
            {
                throw new ArgumentNullException(nameof(catalog));
            }

            var issues = new List<McpServerIssue>();
            // This flags the Authenticated flag as left unset; RequiresAuthentication still treats
            // the roles as requiring sign-in.
            if (!server.Authenticated && Safe(server.Roles).Count > 0)
            {
                issues.Add(new McpServerIssue(McpServerIssueKind.RolesRequireAuthentication));
            }

            // Only the first catalog tool for each exposed name is kept, so tools whose names
            // differ only by spaces versus "." or "_" shadow later ones. ExposedName is never
            // null, because Name is required, so it is a safe dictionary key.
            var byExposedName = new Dictionary<string, McpToolInfo>(StringComparer.Ordinal);
            foreach (var tool in catalog)
            {
                var exposed = tool.ExposedName;
                if (!byExposedName.ContainsKey(exposed))
                {
                    byExposedName.Add(exposed, tool);
                }
            }

            // Entries that normalize to the same exposed name, such as "a.b" and "a b", are
            // reported at most once, under the first entry's spelling.
            var seenExposed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in Safe(server.Tools))
            {
                var exposed = McpToolNames.Normalize(entry);
                if (!seenExposed.Add(exposed))
                {
                    continue;
                }
                // A miss leaves tool null, which GetToolIssue reports as ToolNotFound.
                byExposedName.TryGetValue(exposed, out var tool);
                var issue = GetToolIssue(server, entry, tool);
                if (issue != null)
                {
                    issues.Add(issue);
                }
            }
            return issues;
        }

        /// <summary>
        /// Every role granted to the server must also be granted to the tool.
        /// </summary>
        private static bool RolesCovered(McpServer server, McpToolInfo tool)
        {
            var serverRoles = Safe(server.Roles);
            // With no server roles, any authenticated caller passes Authorize, so the tool's role
            // limit cannot be covered.
            if (serverRoles.Count == 0)
            {
                return false;
            }
            foreach (var role in serverRoles)
            {
                if (!ContainsRole(tool.Roles, role))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool ContainsRole(IEnumerable<string> roles, string role)
        {
            foreach (var candidate in roles)
            {
                if (string.Equals(candidate, role, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Serialization can leave the lists null, so reads go through this helper; a null list
        /// counts as empty and the stored property is left unchanged.
        /// </summary>
        private static List<string> Safe(List<string> values)
        {
            return values ?? new List<string>();
        }
    }

    /// <summary>
    /// URL rules for an MCP server endpoint, shared by server creation,
    /// validation, and endpoint resolution. Only ASCII characters are allowed.
    /// </summary>
    public static class McpServerUrl
    {
        public const string RootPath = "/api/v1/mcp";
        public const int MaxLength = 256;

        /// <summary>
        /// One or more segments joined by single slashes, at most
        /// <see cref="MaxLength"/> characters in total. Each segment begins with
        /// an ASCII letter or digit and may also contain ".", "_", "~" and "-".
        /// An empty string is invalid.
        /// </summary>
        public static bool IsValid(string url)
        {
            if (url == null || url.Length == 0 || url.Length > MaxLength)
            {
                return false;
            }

            var segmentStart = true;
            foreach (var c in url)
            {
                if (c == '/')
                {
                    // A slash at a segment start means a leading slash or two slashes in a row,
                    // which would leave an empty segment.
                    if (segmentStart)
                    {
                        return false;
                    }
                    segmentStart = true;
                    continue;
                }
                if (segmentStart)
                {
                    if (!IsAsciiLetterOrDigit(c))
                    {
                        return false;
                    }
                    segmentStart = false;
                    continue;
                }
                if (!IsAsciiLetterOrDigit(c) && c != '.' && c != '_' && c != '-' && c != '~')
                {
                    return false;
                }
            }
            // False when the URL ends with "/", since the last segment was never started; together
            // with the check above this rejects "", "/a", "a//b" and "a/".
            return !segmentStart;
        }

        /// <summary>
        /// <paramref name="url"/> is assumed to already satisfy
        /// <see cref="IsValid"/>, and is appended raw after the fixed root:
        /// <c>GetPath("myserver") == "/api/v1/mcp/myserver"</c>.
        /// </summary>
        public static string GetPath(string url)
        {
            return RootPath + "/" + url;
        }

        /// <summary>
        /// Maps an actual request path (e.g. <c>/api/v1/mcp/myserver</c>) back
        /// to the stored relative URL (<c>myserver</c>), or <c>null</c> if it
        /// is not an endpoint path at all. Also returns <c>null</c> for a path
        /// that is exactly the root with no server segment.
        /// </summary>
        public static string GetRelativeUrl(string requestPath)
        {
            if (requestPath == null)
            {
                return null;
            }
            // A path of exactly "/api/v1/mcp/" (length RootPath.Length + 1) is rejected here
            // before indexing, so the RootPath.Length index below is always in range. The prefix
            // match ignores case, so "/API/V1/MCP/x" yields "x".
            if (requestPath.Length <= RootPath.Length + 1
                || !requestPath.StartsWith(RootPath, StringComparison.OrdinalIgnoreCase)
                || requestPath[RootPath.Length] != '/')
            {
                return null;
            }
            // Only one trailing slash is stripped: "/api/v1/mcp/a/" gives "a", but
            // "/api/v1/mcp/a//" gives "a/", which IsValid rejects. The returned value is not
            // checked against IsValid here.
            var relative = requestPath.Substring(RootPath.Length + 1);
            if (relative.EndsWith("/", StringComparison.Ordinal))
            {
                relative = relative.Substring(0, relative.Length - 1);
            }
            return relative.Length > 0 ? relative : null;
        }

        /// <summary>Endpoint names are case-insensitive.</summary>
        public static bool AreEqual(string left, string right)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsAsciiLetterOrDigit(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
        }
    }

    /// <summary>
    /// Describes a tool in the catalog. Immutable once built.
    /// </summary>
    public sealed class McpToolInfo
    {
        public McpToolInfo(string name, string description, McpToolSource source, bool requiresAuthentication, IReadOnlyList<string> roles, bool mcpEnabled)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Description = description ?? String.Empty;
            Source = source;
            RequiresAuthentication = requiresAuthentication;
            // A null roles list means the tool has no role limit.
            Roles = roles ?? Array.Empty<string>();
            McpEnabled = mcpEnabled;
        }

        /// <summary>The canonical command name, e.g. <c>Get-PSURestSchedule</c> for a built-in.</summary>
        public string Name { get; }

        /// <summary>
        /// <see cref="Name"/> normalized for MCP wire use: every space and "."
        /// replaced with "_".
        /// </summary>
        public string ExposedName => McpToolNames.Normalize(Name);

        public string Description { get; }
        public McpToolSource Source { get; }
        public bool RequiresAuthentication { get; }
        public IReadOnlyList<string> Roles { get; }
        public bool McpEnabled { get; }
    }

    /// <summary>
    /// Normalizes tool names for MCP wire use.
    /// </summary>
    public static class McpToolNames
    {
        public static string Normalize(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return String.Empty;
            }
            // Both spaces and "." become "_", so "Get Thing" and "Get.Thing" both map to
            // "Get_Thing". Blank input maps to an empty string, and other characters pass through
            // unchanged.
            return name.Replace(" ", "_").Replace(".", "_");
        }
    }
}
