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
    }
}
