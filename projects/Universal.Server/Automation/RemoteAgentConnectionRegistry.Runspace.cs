using System.Management.Automation.Runspaces;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal.Automation;

public partial class RemoteAgentConnectionRegistry
{
    /// <summary>
    /// Opens a PowerShell runspace in a new process on the connected agent (its own pwsh, as
    /// RemoteAgentExecutionService starts it with an empty executable), for the repository work
    /// RemoteAgentRepositoryService does there. The caller owns and disposes the runspace.
    /// </summary>
    public async Task<Runspace> GetAgentRunspace(string agentName, CancellationToken cancellationToken)
    {
        var connection = await WaitForConnectionAsync(agentName, TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
        var correlationId = $"psu-repository-{Guid.NewGuid():N}";
        var connectionInfo = new RemoteAgentRunspaceConnectionInfo(connection, agentName, correlationId, Guid.NewGuid().ToString("N"),
            string.Empty, ".", new Dictionary<string, string> { ["operation"] = "repository" }, logger);
        var runspace = RunspaceFactory.CreateRunspace(connectionInfo, null, TypeTable.LoadDefaultTypeFiles(), null, "Repository");
        await Task.Run(runspace.Open, cancellationToken).ConfigureAwait(false);
        return runspace;
    }
}
