/*
 * A Hangfire state-election filter that moves each enqueued job to a queue named after the current
 * node. It gets the node name from a scope created from the shared static ScopeFactory. Other
 * states, a missing factory or a null name leave the state unchanged.
 */
using System.Linq;
using Hangfire.Common;
using Hangfire.States;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal.Automation;

public class MachineQueueAttribute : ServiceProviderHangfireFilter, IElectStateFilter
{
    public void OnStateElection(ElectStateContext context)
    {
        if (context.CandidateState is not EnqueuedState enqueuedState)
            return;

        using var scope = ScopeFactory?.CreateScope();
        var nodeName = scope?.ServiceProvider.GetRequiredService<INodeNameService>().GetNodeName();

        if (nodeName is null)
            return;
            
        // Only letters and digits survive, so "Web-01.Local" becomes "web01local".
        var queueName = new string(nodeName.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        enqueuedState.Queue = queueName;
    }
}
