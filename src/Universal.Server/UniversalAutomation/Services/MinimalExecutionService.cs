/*
 * Runs a job as a child process through the job process manager and checks its Run As credential
 * against the job's roles. It also passes the environment's non-secret variables to the process.
 * The process handle is kept in one field that ExecuteScript sets and that CancelJobAsync and
 * Dispose later use, so each instance tracks one running process. While the job runs, a background
 * loop writes a running average of memory use to the job record.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Management.Automation;
using PowerShellUniversal;

namespace UniversalAutomation.Services;

public class MinimalExecutionService : IExecutionService, IDisposable
{
    ChildProcess _jobProcess;
    private readonly ILogger<MinimalExecutionService> _logger;
    private readonly IConfigurationService _configurationService;
    private readonly IDatabase _database;
    private readonly IJobProcessManager _jobProcessManager;
    private IVariableResolver _variableResolver;
    public ExecutionServiceType ExecutionServiceType => ExecutionServiceType.Minimal;

    public MinimalExecutionService(ILogger<MinimalExecutionService> logger, IConfigurationService configurationService, IJobProcessManager jobProcessManager, IDatabase database, IVariableResolver variableResolver)
    {
        _logger = logger;
        _configurationService = configurationService;
        _jobProcessManager = jobProcessManager;
        _database = database;
        _variableResolver = variableResolver;
    }

    public async Task<ExecuteScriptResponse> ExecuteScript(Job job, ExecutionEnvironment environment, ExecuteScriptRequest request, ExecutionCallback executionCallback)
    {
        // bool.Parse throws on any value other than true or false, so a bad setting stops the job
        // before a process starts.
        var useProcessIsolation = bool.Parse(_configurationService.GetSetting(ConfigurationSetting.UseProcessIsolation));
        var loadProfiles = bool.Parse(_configurationService.GetSetting(ConfigurationSetting.RunAsLoadUserProfile));
        // The credential is looked up by matching the job's Credential value against variable
        // names; when nothing matches it stays null, and the role checks below are skipped.
        var credential = _database.Variables.Where(m => m.Name == job.Credential).FirstOrDefault();

        if (credential?.DisableRunAsSupport == true)
        {
            throw new Exception($"The credential '{credential.Name}' can not be used for Run As support.");
        }

        if (credential?.Role != null && job.Roles != null)
        {
            // A whole-name match, case-insensitive: a credential role passes if it is one of the
            // job's comma-separated roles, so "admin" does not match "administrators".
            if (!credential.Role.Any(role => job.Roles.Split(',', StringSplitOptions.TrimEntries).Contains(role, StringComparer.OrdinalIgnoreCase)))
            {
                throw new Exception($"The credential '{credential.Name}' can not be used for the roles '{job.Roles}'.");
            }
        }

        var variableCol = new List<Variable>();

        if (environment.Variables is not null)
        {
            foreach (var variableId in environment.Variables)
            {
                var variable = _variableResolver.GetVariables(variableId).Where(m => m.Secret == false);
                variableCol.AddRange(variable);
            }
        }

        // ToDictionary throws if two of the collected variables share a name.
        var variables = variableCol.ToDictionary(v => v.Name, v => v.Value);

        _jobProcess = _jobProcessManager.StartMinimalJob(job, environment, credential, useProcessIsolation, loadProfiles, executionCallback.Write, variables);
        // The process id is saved to the job record before monitoring starts, and the loop below
        // reads the same record back by id.
        job.ProcessId = _jobProcess.ProcessId;

        await _database.Jobs.UpdateAsync(job);

        using var cancellationSource = new CancellationTokenSource();

        _ = Task.Run(() =>
        {
            try
            {
                var processMemory = new List<long>();
                // The loop ends when the process exits, when the field is set to null by Dispose,
                // or when the token is signalled. Each pass waits up to 5 seconds on the token.
                while(_jobProcess?.HasExited == false)
                {  
                    if(cancellationSource.Token.WaitHandle.WaitOne(5000)) {
                        break; // Exit the loop if the token is signaled
                    }

                    using Process proc = Process.GetProcessById(_jobProcess.ProcessId);
                    processMemory.Add(proc.PrivateMemorySize64);

                    var jobUpdate = _database.Jobs.Get(job.Id);
                    // This stores the mean of every sample so far; samples of 100, 200 and 300
                    // bytes give 200.
                    jobUpdate.MemoryBytes = processMemory.Sum() / processMemory.Count;

                    _database.Jobs.Update(jobUpdate);
                }
            }
            catch
            {
                // Ignored - this is a side process that can fail on many systems.
            }
        }, cancellationSource.Token);


        try
        {
            // An early exit is only logged as a warning; execution still continues to the wait
            // below.
            if (_jobProcess.HasExited)
            {
                throw new Exception($"Process exited! {_jobProcess.ExitCode}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error while waiting for process to exit.");
        }


        ExecuteScriptResponse result = new ExecuteScriptResponse();

        await _jobProcess.Process.WaitForExitAsync(cancellationSource.Token);
        // Only an exit code of 0 counts as success.
        result.Success = _jobProcess.ExitCode == 0;
        
        try
        {
            // Cancelling the token wakes the monitor from its 5-second wait so it stops sampling.
            await cancellationSource.CancelAsync();
        }
        catch(Exception ex)
        {
            _logger.LogWarning(ex, "Failed to cancel task");
        }
    

        return result;
    }

    public async Task CancelJobAsync()
    {
        try
        {
            await Task.CompletedTask;
            // Any failure here, such as no process having been started, is logged and not thrown.
            _jobProcess.Kill();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cancelling job.");
        }
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);

        try
        {
            // The process gets up to 2 seconds to exit before it is killed, and any error during
            // this is ignored.
            if (_jobProcess is not null && !_jobProcess.WaitForExit(2000))
            {
                _jobProcess.Kill();
            }
        } catch
        {

        }

        _jobProcess = null;
    }
}
