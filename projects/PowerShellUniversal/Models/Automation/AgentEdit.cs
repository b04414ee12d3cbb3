using System.Collections.Generic;

namespace PowerShellUniversal.Services
{
    /// <summary>
    /// A request to the assistant that edits repository files, with the caller's identity, roles
    /// and permissions, which decide the tools the assistant gets.
    /// </summary>
    public class AgentEditRequest
    {
        public string UserIdentityName { get; set; }

        public IReadOnlyList<string> UserRoles { get; set; } = new List<string>();

        public IReadOnlyList<string> UserPermissions { get; set; } = new List<string>();

        public bool IsAuthenticated { get; set; }

        /// <summary>The agent that answers (an agent offered in chat).</summary>
        public string AgentName { get; set; }

        /// <summary>The resource the chat was opened on, e.g. "portal.components" and "Clock".</summary>
        public string ResourceType { get; set; }

        public string ResourceIdentifier { get; set; }

        public string Prompt { get; set; }
    }

    /// <summary>
    /// The assistant's final answer.
    /// </summary>
    public class AgentEditResponse
    {
        public string Text { get; set; }
    }

    /// <summary>
    /// A progress update sent while an edit streams.
    /// </summary>
    public class AgentEditUpdate
    {
        public AgentEditUpdateKind Kind { get; set; }

        public string Text { get; set; }

        /// <summary>For a tool call or its result: the call's id, the tool and its arguments as JSON.</summary>
        public string ToolCallId { get; set; }

        public string ToolName { get; set; }

        public string ArgumentsJson { get; set; }
    }
}
