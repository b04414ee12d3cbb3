/*
 * Bundles an AI agent with an optional start delegate and an optional external client to dispose.
 * ExecuteAsync starts it before creating a session and disposes it in a finally block. Each member
 * is a no-op when its part is null, and disposal releases only ExternalClient, not Agent.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal.Intelligence.Agent
{
    internal sealed record ConfiguredAgentClient(Microsoft.Agents.AI.AIAgent Agent, System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task> StartClientAsync = null, System.IAsyncDisposable ExternalClient = null) : System.IAsyncDisposable
    {
        public System.Threading.Tasks.Task StartAsync(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            return this.StartClientAsync?.Invoke(cancellationToken) ?? System.Threading.Tasks.Task.CompletedTask;
        }

        public System.Threading.Tasks.ValueTask DisposeAsync()
        {
            return this.ExternalClient?.DisposeAsync() ?? System.Threading.Tasks.ValueTask.CompletedTask;
        }
    }
}
