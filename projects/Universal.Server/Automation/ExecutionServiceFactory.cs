using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Interfaces;

namespace PowerShellUniversal.Automation;

/// <summary>
/// Picks the execution service for a job. Workflows and AI prompts go to the services of their
/// own kind (Workflow, Agent). Scripts run in process for the Integrated environment, in a minimal
/// process for a Minimal one, over PowerShell remoting on a PowerShell-remoting computer, on the
/// remote agent for agent and container environments and agent computers, and otherwise in a gRPC
/// job process.
/// </summary>
[Service(typeof(IExecutionServiceFactory), ServiceLifetime.Transient)]
public class ExecutionServiceFactory : IExecutionServiceFactory
{
    private readonly IServiceProvider _serviceProvider;

    public ExecutionServiceFactory(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public Task<IExecutionService> CreateExecutionServiceAsync(Job job, Computer computer, ExecutionEnvironment environment)
    {
        var type = GetExecutionServiceType(job, computer, environment);
        // Only the service the job needs is built (each has dependencies of its own); kinds that
        // other parts add come from their IExecutionService registrations.
        var service = Implementations.TryGetValue(type, out var implementation)
            ? (IExecutionService)ActivatorUtilities.CreateInstance(_serviceProvider, implementation)
            : _serviceProvider.GetServices<IExecutionService>().FirstOrDefault(m => m.ExecutionServiceType == type)
              ?? throw new InvalidOperationException($"No execution service runs {type} jobs.");
        return Task.FromResult(service);
    }

    private static readonly Dictionary<ExecutionServiceType, Type> Implementations = new()
    {
        [ExecutionServiceType.Grpc] = typeof(GrpcExecutionService),
        [ExecutionServiceType.Integrated] = typeof(IntegratedExecutionService),
        [ExecutionServiceType.Minimal] = typeof(MinimalExecutionService),
        [ExecutionServiceType.Remoting] = typeof(RemotingExecutionService),
        [ExecutionServiceType.RemoteAgent] = typeof(RemoteAgentExecutionService),
        [ExecutionServiceType.Workflow] = typeof(PowerShellUniversal.Workflows.WorkflowExecutionService),
        [ExecutionServiceType.Agent] = typeof(PowerShellUniversal.Intelligence.Agent.AgentExecutionService)
    };

    public static ExecutionServiceType GetExecutionServiceType(Job job, Computer computer, ExecutionEnvironment environment)
    {
        if (job.Type == JobType.Workflow)
            return ExecutionServiceType.Workflow;
        if (job.Type == JobType.Prompt)
            return ExecutionServiceType.Agent;
        if (ExecutionEnvironment.Integrated.Equals(environment.Name, StringComparison.OrdinalIgnoreCase))
            return ExecutionServiceType.Integrated;
        if (environment.Minimal)
            return ExecutionServiceType.Minimal;
        if (environment.Type is EnvironmentType.Agent or EnvironmentType.Container || computer?.Type is ComputerType.Agent or ComputerType.Container)
            return ExecutionServiceType.RemoteAgent;
        if (computer?.Type == ComputerType.PsRemoting)
            return ExecutionServiceType.Remoting;
        return ExecutionServiceType.Grpc;
    }
}
