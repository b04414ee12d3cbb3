using System.Management.Automation.Runspaces;
using Microsoft.Extensions.Logging;
using UniversalAutomation.Host;
using JobService = UniversalAutomation.Host.JobService;

namespace PowerShellUniversal.Automation;

/// <summary>
/// Runs a job inside the server process (the Integrated environment): the child host's JobService
/// on a local runspace set up from the environment configuration, reporting straight to the job's
/// callback.
/// </summary>
public class IntegratedExecutionService : IExecutionService
{
    private readonly IClient _universalClient;
    private readonly ILogger<IntegratedExecutionService> _logger;
    private JobService _jobService;

    public IntegratedExecutionService(IClient universalClient, ILogger<IntegratedExecutionService> logger)
    {
        _universalClient = universalClient;
        _logger = logger;
    }

    public ExecutionServiceType ExecutionServiceType => ExecutionServiceType.Integrated;

    public async Task<ExecuteScriptResponse> ExecuteScript(Job job, ExecutionEnvironment environment, ExecuteScriptRequest request, IJobAgent executionCallback)
    {
        var logger = new PSULogger(_logger);
        var protocol = new IntegratedProtocol(executionCallback);
        var host = new AutomationHost(protocol, _universalClient);
        using var runspace = RunspaceFactory.CreateRunspace(host, EnvironmentConfigService.CreateSessionState(request.Environment, logger));
        runspace.Open();
        EnvironmentConfigService.ConfigureRunspace(request.Environment, runspace, logger);
        _jobService = new JobService(protocol, _universalClient, logger, runspace);
        return await _jobService.ExecuteScript(request);
    }

    public Task CancelJobAsync()
    {
        _jobService?.CancelJob();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _jobService?.Dispose();
    }
}
