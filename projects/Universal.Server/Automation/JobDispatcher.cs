using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Hangfire;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;
using Universal.Server.Services;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;

namespace PowerShellUniversal.Automation;

/// <summary>
/// Runs a queued job (the Hangfire job JobInvokerService enqueues, on this node's queue): marks it
/// Running, builds the script request (environment configuration, parameters, the $UAJob/$UAScript
/// variables, the caller's security context), runs it on the execution service the factory picks,
/// stores the output and ends the job Completed, Warning, Error, Failed, Canceled or TimedOut.
/// </summary>
[MachineQueue]
public class JobDispatcher
{
    private readonly IDatabase _database;
    private readonly ILogger<JobDispatcher> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly IExecutionServiceFactory _executionServiceFactory;
    private readonly IEnvironmentService _environmentService;
    private readonly IJobService _jobService;
    private readonly INodeNameService _nodeNameService;

    public JobDispatcher(IDatabase database, ILogger<JobDispatcher> logger, IServiceProvider serviceProvider, IExecutionServiceFactory executionServiceFactory,
        IEnvironmentService environmentService, IJobService jobService, INodeNameService nodeNameService)
    {
        _database = database;
        _logger = logger;
        _serviceProvider = serviceProvider;
        _executionServiceFactory = executionServiceFactory;
        _environmentService = environmentService;
        _jobService = jobService;
        _nodeNameService = nodeNameService;
    }

    public async Task Execute(long jobId)
    {
        var job = await _database.GetTable<Job>().GetAsync(jobId);
        if (job == null)
        {
            _logger.LogWarning("Job {JobId} was not found.", jobId);
            return;
        }

        if (job.Status is JobStatus.Canceled or JobStatus.Canceling)
        {
            job.Status = JobStatus.Canceled;
            job.EndTime = DateTime.UtcNow;
            await _database.GetTable<Job>().UpdateAsync(job);
            _logger.LogInformation("Job {JobId} was canceled before it started.", jobId);
            return;
        }

        // A scheduled job's random delay (moved from the older ExecutionService, left out of the build).
        var schedule = job.ScheduleId == 0 ? null : await _database.GetTable<Schedule>().GetAsync(job.ScheduleId);
        if (schedule?.RandomDelay == true)
        {
            var random = new Random();

            // The delay is chosen from 0 up to RandomDelayMaximum - 1 seconds. For
            // example, with a maximum of 60 the delay is between 0 and 59 seconds.
            // The job record already exists during the wait, but it has not yet
            // started.
            var seconds = random.Next(0, schedule.RandomDelayMaximum);
            _logger.LogInformation("Random delay is enabled for this schedule. Delaying job by {0} seconds", seconds);
            Task.Delay(seconds * 1000).GetAwaiter().GetResult();
        }

        var callback = new ExecutionCallback(jobId, _serviceProvider, _logger, _jobService, _serviceProvider.GetRequiredService<INotificationService>(), _serviceProvider.GetRequiredService<IMemoryCache>());
        ExecuteScriptResponse response;
        try
        {
            response = await RunAsync(job, callback);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Job {JobId} failed.", jobId);
            response = new ExecuteScriptResponse { Success = false, Error = ex.Message };
        }

        // Also after a batch job or a run that fails before its script starts.
        if (job.SecurityContextId != null)
            _serviceProvider.GetRequiredService<IIntegratedAuthCache>().Remove(job.SecurityContextId.Value);
        JobSecurityContextProtection.Remove(_serviceProvider.GetRequiredService<JobStorage>(), job.Id);

        await callback.DisposeAsync();
        await CompleteAsync(jobId, response);
    }

    /// <summary>
    /// A schedule's Condition (moved from the older ExecutionService, left out of the build), run before the schedule's job is
    /// created: the script block runs with $Script and $Schedule set, and the run goes on only when it outputs $true.
    /// </summary>
    public bool ConditionMet(Schedule schedule, Script script)
    {
        if (schedule.Condition != null)
        {
            using (var runspace = RunspaceFactory.CreateRunspace())
            {
                runspace.Open();
                using (var ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    ps.AddCommand("Set-Variable").AddParameter("Name", "SB")
                        .AddParameter("Value",  ScriptBlock.Create(schedule.Condition));
                    ps.AddStatement().AddCommand("Set-Variable").AddParameter("Name", "Script")
                        .AddParameter("Value", script);
                    ps.AddStatement().AddCommand("Set-Variable").AddParameter("Name", "Schedule")
                        .AddParameter("Value", schedule);
                    ps.AddStatement().AddScript($"& $SB");

                    // An empty result from the condition gives false through
                    // FirstOrDefault, so a condition that outputs nothing prevents the
                    // job from running.
                    var result = ps.Invoke<bool>().FirstOrDefault();
                    if (result == false)
                    {
                        _logger.LogInformation($"Condition for schedule {schedule.Id} was not met. Not running scheduled job.");
                        return false;
                    }
                }
            }
        }

        return true;
    }

    private async Task<ExecuteScriptResponse> RunAsync(Job job, ExecutionCallback callback)
    {
        var settings = _database.GetTable<Settings>().FirstOrDefault();
        if (settings?.JobRunId == true && job.RunId == null)
            job.RunId = Guid.NewGuid();

        var parameters = _database.GetTable<JobParameter>().Where(m => m.Job.Id == job.Id).ToArray();
        var computer = _database.GetTable<Computer>().FirstOrDefault(m => m.Name == _nodeNameService.GetNodeName());

        job.ComputerName ??= _nodeNameService.GetNodeName();
        job.Status = JobStatus.Running;
        job.StartTime = DateTime.UtcNow;
        await _database.GetTable<Job>().UpdateAsync(job);
        _jobService.TriggerEvent(EventType.JobStarted, job);
        await _serviceProvider.GetRequiredService<INotificationService>().JobStarted(job);

        // A batch job runs nothing itself; it ends as its children do.
        if (job.Batch)
            return await TrackChildJobsAsync(job);

        // An AI prompt job's Environment names its agent (read by the agent back end), not a PowerShell environment.
        var prompt = job.Type == JobType.Prompt;
        var environment = prompt ? new ExecutionEnvironment(ExecutionEnvironment.Integrated) : ResolveEnvironment(job, settings);
        var executionService = await _executionServiceFactory.CreateExecutionServiceAsync(job, computer, environment);
        callback.Environment = environment;
        if (!prompt)
            job.Environment = environment.Name;
        if (executionService.ExecutionServiceType == ExecutionServiceType.Integrated)
            job.ProcessId = Environment.ProcessId;
        // Only these fields: a stop (Canceling) stored meanwhile must stay.
        await _database.GetTable<Job>().UpdateAsync(job, nameof(Job.Environment), nameof(Job.ProcessId));

        var request = await CreateRequestAsync(job, environment, parameters);
        using var ended = new CancellationTokenSource();
        var watch = WatchAsync(job.Id, executionService, ended.Token);
        try
        {
            // The agent back end reads the prompt from the job's parameters.
            if (prompt)
                job.Parameters = parameters;
            return await executionService.ExecuteScript(job, environment, request, callback);
        }
        finally
        {
            ended.Cancel();
            await watch;
            executionService.Dispose();
            foreach (var file in parameters.Where(m => m.File != null))
                File.Delete(Path.Combine(Path.GetTempPath(), $"psufile.{file.File.Id}.bin"));
        }
    }

    /// <summary>
    /// The job's environment, else the default environment setting, else Integrated.
    /// </summary>
    private ExecutionEnvironment ResolveEnvironment(Job job, Settings settings)
    {
        var name = job.Environment;
        if (string.IsNullOrEmpty(name))
            name = settings?.DefaultEnvironment;
        if (string.IsNullOrEmpty(name))
            name = ExecutionEnvironment.Integrated;

        return _database.GetTable<ExecutionEnvironment>().FirstOrDefault(m => m.Name == name)
            ?? _serviceProvider.GetRequiredService<IPowerShellResolver>().GetPowerShellVersion(name)
            ?? (name.Equals(ExecutionEnvironment.Integrated, StringComparison.OrdinalIgnoreCase)
                ? new ExecutionEnvironment(ExecutionEnvironment.Integrated)
                : throw new InvalidOperationException($"Environment {name} was not found."));
    }

    private async Task<ExecuteScriptRequest> CreateRequestAsync(Job job, ExecutionEnvironment environment, JobParameter[] parameters)
    {
        using var scope = _serviceProvider.CreateScope();
        var configurationService = scope.ServiceProvider.GetRequiredService<IConfigurationService>();
        var script = job.ScriptFullPath == null ? null : _database.GetTable<Script>().FirstOrDefault(m => m.FullPath == job.ScriptFullPath);
        if (script == null && job.Type == JobType.Script)
            throw new InvalidOperationException("Unknown script: " + job.ScriptFullPath);

        var path = script == null ? null : Path.Combine(configurationService.RepositoryDirectory, script.FullPath);
        var config = await _environmentService.GetEnvironmentConfigAsync(path, environment);
        foreach (var variable in scope.ServiceProvider.GetRequiredService<IVariableResolver>().GetVariables("*", VariableScope.Global))
            config.Variables.Add(variable);

        var workingDirectory = script?.WorkingDirectory;
        if (string.IsNullOrEmpty(workingDirectory) || !Path.IsPathRooted(workingDirectory))
            workingDirectory = Path.Combine(configurationService.RepositoryDirectory, workingDirectory ?? string.Empty);

        SecurityContext securityContext = null;
        if (job.SecurityContextId != null)
            securityContext = _serviceProvider.GetRequiredService<IIntegratedAuthCache>().Get(job.SecurityContextId.Value);
        securityContext ??= JobSecurityContextProtection.Restore(_serviceProvider.GetRequiredService<JobStorage>(), _serviceProvider.GetRequiredService<IDataProtectionProvider>(), _database, _serviceProvider.GetRequiredService<IIntegratedAuthCache>(), job.Id);
        if (securityContext != null && job.SecurityContextId != securityContext.Id)
        {
            job.SecurityContextId = securityContext.Id;
            await _database.GetTable<Job>().UpdateAsync(job, x => x.SecurityContextId);
        }

        var apiUrl = scope.ServiceProvider.GetService<IApiUrlService>()?.GetApiUrl() ?? configurationService.GetSetting(ConfigurationSetting.ApiUrl);
        var request = new ExecuteScriptRequest
        {
            Environment = config,
            ParentId = job.Id,
            ApiUrl = apiUrl,
            AppToken = job.AppToken?.Token,
            DebugAction = job.DebugPreference ?? ActionPreference.SilentlyContinue,
            VerboseAction = job.VerbosePreference ?? ActionPreference.SilentlyContinue,
            InfoAction = job.InformationPreference ?? script?.InformationAction ?? ActionPreference.Continue,
            InformationAction = job.InformationPreference ?? script?.InformationAction ?? ActionPreference.Continue,
            WarningAction = job.WarningPreference ?? ActionPreference.Continue,
            ErrorAction = job.ErrorPreference ?? script?.ErrorAction ?? ActionPreference.Continue,
            ProgressAction = job.ProgressPreference ?? ActionPreference.Continue,
            ComputerName = job.ComputerName,
            Verbose = script?.Verbose ?? false,
            Debug = script?.Debug ?? false,
            DiscardPipeline = script?.DiscardPipeline ?? false,
            WorkingDirectory = workingDirectory,
            Module = script?.Module,
            Command = script?.Command,
            Roles = job.Roles?.Split(","),
            SecurityContext = securityContext,
            SecurityContextId = securityContext?.Id.ToString()
        };

        var refreshedJob = _database.GetTable<Job>().Get(job.Id);
        refreshedJob.Parameters = parameters;
        if (script != null)
            request.Variables.Add(new Variable { Name = "UAScript", Value = PSSerializer.Serialize(script, 2) });
        request.Variables.Add(new Variable { Name = "UAJob", Value = PSSerializer.Serialize(refreshedJob, 2) });
        request.Variables.Add(new Variable { Name = "PSU_INTEGRATED_API_URL", Value = PSSerializer.Serialize(apiUrl) });
        request.Variables.Add(new Variable { Name = "PSUURL", Value = PSSerializer.Serialize(apiUrl) });
        if (script != null)
            config.Variables.Add(new Variable { Name = "UAScriptId", Value = script.Id.ToString() });
        config.Variables.Add(new Variable { Name = "UAJobId", Value = job.Id.ToString() });
        foreach (var (name, value) in new[] { ("AccessToken", job.AccessToken), ("RefreshToken", job.RefreshToken), ("IdToken", job.IdToken) })
        {
            if (value != null)
                config.Variables.Add(new Variable { Name = name, Value = value });
        }

        foreach (var parameter in parameters)
        {
            if (parameter.IsVariable)
            {
                var name = parameter.Value.StartsWith("<") ? (string)PSSerializer.Deserialize(parameter.Value) : parameter.Value;
                var variable = _database.GetTable<Variable>().FirstOrDefault(m => m.Name == name);
                if (variable != null)
                    request.Parameters.Add(new JobParameterRequest { Name = parameter.Name, Value = variable.Name, Type = parameter.Type, Vault = variable.Vault });
            }
            else if (parameter.File != null)
            {
                var file = _database.GetTable<PSUFile>().Get(parameter.File.Id);
                var tempPath = Path.Combine(Path.GetTempPath(), $"psufile.{file.Id}.bin");
                File.WriteAllBytes(tempPath, file.Content);
                request.Parameters.Add(new JobParameterRequest { Name = parameter.Name, Value = file.Id.ToString(), Type = "File", FilePath = tempPath });
            }
            else if (parameter.Value != null)
            {
                request.Parameters.Add(new JobParameterRequest { Name = parameter.Name, Value = parameter.Value, Type = parameter.Type });
            }
        }

        return request;
    }

    /// <summary>
    /// While the job runs: a stop (Canceling, set by IJobService.CancelJobAsync on any node), the
    /// server stopping or a passed timeout (the script's, in minutes) cancels it on its execution service, asked again each
    /// second until the run ends (a stop that comes while the runspace or process still starts finds
    /// nothing to stop yet).
    /// </summary>
    private async Task WatchAsync(long jobId, IExecutionService executionService, CancellationToken ended)
    {
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var job = await database.GetTable<Job>().GetAsync(jobId);
            var timeout = database.GetTable<Script>().FirstOrDefault(m => m.FullPath == job.ScriptFullPath)?.TimeOut ?? 0;
            var stopping = _serviceProvider.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
            while (job != null && job.Status is JobStatus.Queued or JobStatus.Running or JobStatus.WaitingOnFeedback or JobStatus.InBreakpoint && !stopping.IsCancellationRequested)
            {
                await Task.Delay(1000, ended);
                job = await database.GetTable<Job>().GetAsync(jobId);
                if (job != null && timeout > 0 && DateTime.UtcNow > job.StartTime.ToUniversalTime().AddMinutes(timeout) && job.Status == JobStatus.Running)
                {
                    job.Status = JobStatus.TimedOut;
                    job.StatusDescription = $"Job timed out after {timeout} minute{(timeout == 1 ? "" : "s")}.";
                    await database.GetTable<Job>().UpdateAsync(job, nameof(Job.Status), nameof(Job.StatusDescription));
                }
            }

            // The server stopping stops its jobs too, so that each ends (Canceled) while the database is still there.
            while ((stopping.IsCancellationRequested || job?.Status is JobStatus.Canceling or JobStatus.TimedOut) && !ended.IsCancellationRequested)
            {
                await executionService.CancelJobAsync();
                await Task.Delay(1000, ended);
            }
        }
        catch (OperationCanceledException)
        {
            // The run ended.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error watching job {JobId}.", jobId);
        }
    }

    private async Task<ExecuteScriptResponse> TrackChildJobsAsync(Job parent)
    {
        var jobs = _database.GetTable<Job>().Where(m => m.ParentJobId == parent.Id).ToArray();
        while (jobs.Any(m => !m.Status.IsFinished()))
        {
            await Task.Delay(1000);
            jobs = _database.GetTable<Job>().Where(m => m.ParentJobId == parent.Id).ToArray();
        }

        return new ExecuteScriptResponse
        {
            Success = jobs.All(m => m.Status != JobStatus.Failed),
            Canceled = jobs.Any(m => m.Status == JobStatus.Canceled)
        };
    }

    /// <summary>
    /// Stores the pipeline output and sets the final status: a stop or timeout stays as it is,
    /// otherwise the script's result, then Warning or Error when those streams have output; a job
    /// marked ArchiveJobAfterCompletion is archived.
    /// </summary>
    private async Task CompleteAsync(long jobId, ExecuteScriptResponse response)
    {
        var table = _database.GetTable<Job>();
        var job = await table.GetAsync(jobId);

        if (response.ScriptOutput.Any())
        {
            await _database.GetTable<JobPipelineOutput>().InsertAsync(new JobPipelineOutput
            {
                Data = CliXmlUtils.Merge(response.ScriptOutput.Select(m => m.Data)),
                JobId = jobId
            });
        }

        if (job.Status is JobStatus.Canceling or JobStatus.Canceled || response.Canceled && job.Status != JobStatus.TimedOut)
            job.Status = JobStatus.Canceled;
        else if (job.Status != JobStatus.TimedOut && job.Status != JobStatus.Failed)
            job.Status = response.Success ? JobStatus.Completed : JobStatus.Failed;

        if (job.Status == JobStatus.Completed)
        {
            var outputs = _database.GetTable<JobOutput>().Where(m => m.JobId == jobId && (m.Type == JobOutputType.Warning || m.Type == JobOutputType.Error)).ToArray();
            var warning = outputs.FirstOrDefault(m => m.Type == JobOutputType.Warning);
            var error = outputs.FirstOrDefault(m => m.Type == JobOutputType.Error);
            if (warning != null)
            {
                job.Status = JobStatus.Warning;
                job.Output = warning.Message;
            }

            if (error != null)
            {
                job.Status = JobStatus.Error;
                job.Output = error.Message;
            }
        }
        else if (job.Status == JobStatus.Failed)
        {
            job.Output ??= response.Error;
            job.StatusDescription ??= response.Error;
        }

        job.EndTime = DateTime.UtcNow;
        job.Archived |= job.ArchiveJobAfterCompletion;
        await table.UpdateAsync(job);
        _logger.LogInformation("Job {JobId} ended {Status}.", jobId, job.Status);

        var eventType = job.Status switch
        {
            JobStatus.Canceled => EventType.JobCanceled,
            JobStatus.Failed => EventType.JobFailed,
            JobStatus.TimedOut => EventType.JobTimedOut,
            _ => EventType.JobCompleted
        };
        _jobService.TriggerEvent(eventType, job);
    }
}
