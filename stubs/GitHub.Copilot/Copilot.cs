// Stand-in for the GitHub Copilot SDK, written from this code base's calls (the GitHubCopilot
// provider of AgentClientFactory). The Copilot service cannot be reached from here: the
// client keeps its options and session settings, and building an agent from it refuses.
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using GitHub.Copilot.Rpc;

namespace GitHub.Copilot
{
    public class CopilotClientOptions
    {
        public string GitHubToken { get; set; }
        public bool UseLoggedInUser { get; set; }
    }

    public class SessionConfig
    {
        public string Model { get; set; }
        public List<AIFunctionDeclaration> Tools { get; set; } = new();
        public ToolSet AvailableTools { get; set; }
        public Func<object, Task<PermissionDecision>> OnPermissionRequest { get; set; }
        public bool EnableConfigDiscovery { get; set; }
        public bool EnableSkills { get; set; }
        public bool SkipCustomInstructions { get; set; }
        public SystemMessageConfig SystemMessage { get; set; }
    }

    public class CopilotClient : IAsyncDisposable
    {
        public CopilotClient(CopilotClientOptions options)
        {
            Options = options;
        }

        public CopilotClientOptions Options { get; }

        public Task StartAsync(CancellationToken cancellationToken = default)
            => throw new NotSupportedException("The GitHub Copilot service is not available on this server.");

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    public static class CopilotClientExtensions
    {
        public static AIAgent AsAIAgent(this CopilotClient client, SessionConfig sessionConfig, bool ownsClient = false, string name = null, string description = null)
            => throw new NotSupportedException("The GitHub Copilot service is not available on this server.");
    }
}

namespace GitHub.Copilot.Rpc
{
    public class ToolSet
    {
        public List<string> Custom { get; } = new();

        public ToolSet AddCustom(string pattern)
        {
            Custom.Add(pattern);
            return this;
        }
    }

    public class PermissionDecision
    {
        public bool Approved { get; private init; }

        public static PermissionDecision Reject() => new() { Approved = false };
    }

    public enum SystemMessageMode
    {
        Append,
        Replace
    }

    public class SystemMessageConfig
    {
        public SystemMessageMode Mode { get; set; }
        public string Content { get; set; }
    }
}
