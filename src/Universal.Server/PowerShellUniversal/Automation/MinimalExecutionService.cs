/*
 * Runs one job in a separate child process and waits for it to end. ExecuteScript checks the job's
 * credential against its run-as flag and roles, collects the non-secret variables of the
 * environment's scopes, starts the process through the job process manager and records its process
 * ID on the job. A background watchdog samples the process's private memory every five seconds and
 * stores the running average on the job until the process exits or the wait finishes. The started
 * process is held in a field that CancelJobAsync and Dispose act on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PowerShellUniversal.Automation;
using PowerShellUniversal;
using UniversalAutomation;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace PowerShellUniversal.Automation;

public class MinimalExecutionService : IExecutionService, IDisposable
{
    ILogger<MinimalExecutionService> logger;
    IJobProcessManager jobProcessManager;
    PowerShellUniversal.IDatabase database;
    IVariableResolver variableResolver;
	ChildProcess _jobProcess = null;

    public MinimalExecutionService(ILogger<MinimalExecutionService> logger, IJobProcessManager jobProcessManager, PowerShellUniversal.IDatabase database, IVariableResolver variableResolver)
    {
        this.logger = logger;
        this.jobProcessManager = jobProcessManager;
        this.database = database;
        this.variableResolver = variableResolver;
    }

    public Automation.ExecutionServiceType ExecutionServiceType => Automation.ExecutionServiceType.Minimal;

    public async Task<ExecuteScriptResponse> ExecuteScript(Job job, ExecutionEnvironment environment, ExecuteScriptRequest request, PowerShellUniversal.IJobAgent executionCallback)
    {
        // When no variable has the job's credential name, credential stays null, and the
        // null-conditional checks below let the job run without one.
        Variable credential = this.database.Variables.Where(m => m.Name == job.Credential).FirstOrDefault();

        if (credential?.DisableRunAsSupport == true)
            throw new Exception($"The credential '{credential.Name}' can not be used for Run As support.");

        // Roles are compared case-insensitively with each of the job's comma-separated roles, so a
        // role name contained in a longer one does not match.
        if (credential?.Role != null && job.Roles != null && !credential.Role.Any(role => job.Roles.Split(',', StringSplitOptions.TrimEntries).Contains(role, StringComparer.OrdinalIgnoreCase)))
            throw new Exception($"The credential '{credential.Name}' can not be used for the roles '{job.Roles}'.");

        List<Variable> variables = new List<Variable>();

        if (environment.Variables != null)
        {
            foreach (var variableScope in environment.Variables)
            {
                var allVariables = variableResolver.GetVariables(variableScope);

                // Filter secrets, these can only be set in PowerShell at run
                // time as an overriden variable
                var nonSecrets = allVariables.Where(m => m.Secret == false);
                variables.AddRange(nonSecrets);
            }
        }

        // Variables without a name are dropped. Two variables with the same name, even from
        // different scopes, make ToDictionary throw.
        var variableDictionary = variables.Where(m => m.Name != null).ToDictionary((v) => { return v.Name; }, (v) => { return v.Value; });

		// Kept in the field so that CancelJobAsync and Dispose can kill or wait on this process.
		_jobProcess = this.jobProcessManager.StartMinimalJob(job, environment, credential, executionCallback.Write, variableDictionary);
        job.ProcessId = _jobProcess.ProcessId;
        await this.database.Jobs.UpdateAsync(job);

        using CancellationTokenSource cancellationSource = new CancellationTokenSource();

        // Launch a watchdog task to monitor the memory of the job
        Task watchdog = Task.Run(() =>
        {
            try
            {
                List<long> values = new List<long>();

                while (true)
                {
                    // Each pass first checks that the process is still running, then waits up to 5
                    // seconds. WaitOne returns true once the token is cancelled, which ends the
                    // loop.
                    if (!this.jobProcessManager.HasExited(_jobProcess))
                    {
                        // Exit if we're supposed to
                        if (cancellationSource.Token.WaitHandle.WaitOne(5000))
                            break;

						using var process = Process.GetProcessById(_jobProcess.ProcessId);
                        values.Add(process.PrivateMemorySize64);

                        // The job is read again on each pass so the update starts from its stored
                        // state. If the job has been deleted, monitoring stops.
                        Job newJob = this.database.Jobs.Get(job.Id);
                        if (newJob == null)
                            break;

                        // The stored value is the mean of all samples so far. For example, samples
                        // of 100, 200 and 300 bytes give 200.
                        newJob.MemoryBytes = values.Sum() / values.Count;
                        this.database.Jobs.Update(newJob);
                    }
                    else
                        break;
                }

            }
            catch (Exception ex)
            {
                // Any failure, such as GetProcessById throwing after the process has gone, ends
                // the watchdog and is only logged.
                this.logger.LogDebug(ex, "Error while monitoring process.");
            }
        }, cancellationSource.Token);

        try
        {
			// An early exit is only logged as a warning, and the method still goes on to the wait
			// below.
			if (this.jobProcessManager.HasExited(_jobProcess))
                throw new Exception("Process exited!");
        }
        catch (Exception ex)
        {
            this.logger.LogWarning(ex, "Error while waiting for process to exit.");
        }

        ExecuteScriptResponse result = new ExecuteScriptResponse();

        await this.jobProcessManager.WaitForExitAsync(_jobProcess, cancellationSource.Token);
        // Success is set as soon as the wait returns, without checking how the process ended.
        result.Success = true;

        try
        {
            // Cancelling wakes the watchdog's WaitOne, so it stops before the method returns.
            await cancellationSource.CancelAsync();
        } catch (Exception ex)
        {
            this.logger.LogWarning(ex, "Failed to cancel task");
        }

        // WhenAny on a single task waits for the watchdog to finish without rethrowing its
        // exceptions.
        await Task.WhenAny(watchdog);

        return result;
    }

    public async Task CancelJobAsync()
    {
        try
        {
            await Task.CompletedTask;
			// Any exception from killing the process is logged rather than passed to the caller.
			this.jobProcessManager.Kill(_jobProcess);
        } catch (Exception ex)
        {
            this.logger.LogError(ex, "Error cancelling job.");
        }
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);

		// The process is given up to 2 seconds to exit before it is killed. There is none when the
		// job failed before it started.
		if (_jobProcess != null && !this.jobProcessManager.WaitForExit(_jobProcess, 2000))
		{
			this.jobProcessManager.Kill(_jobProcess);
		}

		// Clearing the field makes a second Dispose skip both the wait and the kill.
		this._jobProcess = null;
    }
}
