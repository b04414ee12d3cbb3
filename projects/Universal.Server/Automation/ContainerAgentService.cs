namespace PowerShellUniversal.Automation;

/// <summary>
/// Plain stand-in: container environments run a remote agent inside a container that connects
/// back to the server (RemoteAgentConnectionRegistry). Neither the agent program nor a container
/// runtime is part of this tree or this machine, so starting one refuses; nothing calls it yet.
/// </summary>
public class ContainerAgentService
{
    public Task<RemoteAgentConnection> StartAsync(ExecutionEnvironment environment, CancellationToken cancellationToken)
    {
        throw new NotSupportedException($"Container environment '{environment.Name}': no container agent can be started here.");
    }
}
