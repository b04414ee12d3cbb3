using Microsoft.EntityFrameworkCore;

namespace PowerShellUniversal.Automation;

/// <summary>
/// Runs a job in a child job process over gRPC (GrpcJobProcess): a process of its own per job, or,
/// for an environment with a persistent runspace, the environment's long-lived process (per
/// credential) that PersistentGrpcJobProcessManager keeps.
/// </summary>
public class GrpcExecutionService : IExecutionService
{
    private readonly IDatabase _database;
    private readonly GrpcJobProcessFactory _jobProcessFactory;
    private readonly PersistentGrpcJobProcessManager _persistentManager;
    private GrpcJobProcess _jobProcess;
    private long? _persistentJobId;

    public GrpcExecutionService(IDatabase database, GrpcJobProcessFactory jobProcessFactory, PersistentGrpcJobProcessManager persistentManager)
    {
        _database = database;
        _jobProcessFactory = jobProcessFactory;
        _persistentManager = persistentManager;
    }

    public ExecutionServiceType ExecutionServiceType => ExecutionServiceType.Grpc;

    public async Task<ExecuteScriptResponse> ExecuteScript(Job job, ExecutionEnvironment environment, ExecuteScriptRequest request, IJobAgent executionCallback)
    {
        var credential = await _database.GetTable<Variable>().FirstOrDefaultAsync(m => m.Name == job.Credential);

        // Run-as blocking and role checks apply only to the job credential, not to the
        // environment fallback.
        if (credential?.DisableRunAsSupport == true)
        {
            throw new Exception($"The credential '{credential.Name}' can not be used for Run As support.");
        }

        if (credential?.Role != null && job.Roles != null)
        {
            // Check Roles

            var foundRole = credential.Role.Where(m => m != null).Any(role =>
                job.Roles.Split(',', StringSplitOptions.TrimEntries).Contains(role, StringComparer.OrdinalIgnoreCase));

            if (!foundRole)
            {
                throw new Exception($"The credential '{credential.Name}' can not be used for the roles '{job.Roles}'.");
            }
        }

        if (credential == null && environment.Credential != null)
        {
            credential = await _database.GetTable<Variable>().FirstOrDefaultAsync(m => m.Name == environment.Credential);
        }

        if (environment.PersistentRunspace)
        {
            _persistentJobId = job.Id;
            return await _persistentManager.ExecuteScriptAsync(job, environment, request, executionCallback, credential);
        }

        _jobProcess = _jobProcessFactory.Create(false);
        return await _jobProcess.ExecuteScriptAsync(job, environment, request, executionCallback, credential);
    }

    public Task CancelJobAsync()
    {
        if (_persistentJobId != null)
            return _persistentManager.CancelJobAsync(_persistentJobId.Value);
        return _jobProcess?.CancelJobAsync() ?? Task.CompletedTask;
    }

    public void Dispose()
    {
        _jobProcess?.Dispose();
    }
}
