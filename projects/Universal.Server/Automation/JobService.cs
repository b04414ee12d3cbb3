using System.Linq.Expressions;
using Hangfire;
using Hangfire.States;
using Hangfire.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Models.Automation;
using PowerShellUniversal.Models.Workflows;
using PowerShellUniversal.Services;
using PowerShellUniversal;
using PowerShellUniversal.Automation;
using ExecutionOptions = PowerShellUniversal.Models.Automation.ExecutionOptions;
using Job = PowerShellUniversal.Job;
using UniversalAutomation.Common.Interfaces;
using HangfireJob = Hangfire.Common.Job;

namespace UniversalAutomation;

/// <summary>
/// The server's background work on Hangfire. Work goes to the queue of the node that runs it
/// (INodeNameService.GetQueueName; MachineQueueAttribute does the same for the dispatcher), so a
/// job runs where it was started. Schedules are Hangfire recurring jobs (id per node and schedule)
/// that invoke the schedule's script through IJobInvokerService; one-time schedules are delayed
/// jobs. Stopping a job marks it Canceling: the node running it stops it (JobDispatcher), and a
/// job still queued ends Canceled when it comes up.
/// </summary>
public class JobService : IJobService
{
    private const string OneTimeScheduleLock = "psu:one-time-schedules";
    private const string OneTimeScheduleHash = "psu:one-time-schedule:";

    private readonly IServiceProvider _serviceProvider;
    private readonly IDatabase _database;
    private readonly INodeNameService _nodeNameService;
    private readonly JobStorage _jobStorage;
    private readonly IBackgroundJobClient _backgroundJobClient;
    private readonly IRecurringJobManager _recurringJobManager;
    private readonly ILogger<JobService> _logger;

    public JobService(IServiceProvider serviceProvider, IDatabase database, INodeNameService nodeNameService, JobStorage jobStorage,
        IBackgroundJobClient backgroundJobClient, IRecurringJobManager recurringJobManager, ILogger<JobService> logger)
    {
        _serviceProvider = serviceProvider;
        _database = database;
        _nodeNameService = nodeNameService;
        _jobStorage = jobStorage;
        _backgroundJobClient = backgroundJobClient;
        _recurringJobManager = recurringJobManager;
        _logger = logger;
    }

    public string Enqueue<T>(Expression<Func<T, Task>> jobExpression)
    {
        return EnqueueLocal(jobExpression);
    }

    public string EnqueueLocal<T>(Expression<Func<T, Task>> jobExpression)
    {
        var queue = _nodeNameService.GetQueueName();
        return _backgroundJobClient.Create(HangfireJob.FromExpression(jobExpression, queue), new EnqueuedState(queue));
    }

    public string Enqueue<T>(Expression<Func<T, Task>> jobExpression, TimeSpan delay)
    {
        if (delay <= TimeSpan.Zero)
            return EnqueueLocal(jobExpression);

        return _backgroundJobClient.Create(HangfireJob.FromExpression(jobExpression, _nodeNameService.GetQueueName()), new ScheduledState(delay));
    }

    public DateTime? GetNextExecutionTime(Schedule schedule)
    {
        if (schedule.OneTime != null)
            return schedule.OneTime;

        using var connection = _jobStorage.GetConnection();
        return connection.GetRecurringJobs(new[] { _nodeNameService.GetScheduleId(schedule) }).FirstOrDefault()?.NextExecution;
    }

    public void GetNextExecutionTime(IEnumerable<Schedule> schedules)
    {
        foreach (var schedule in schedules)
            schedule.NextExecution = GetNextExecutionTime(schedule);
    }

    public void RemoveRecurringJob(string id)
    {
        _recurringJobManager.RemoveIfExists(id);
    }

    public Task RemoveOrphanedRecurringSchedulesAsync(CancellationToken cancellationToken = default)
    {
        var scheduleIds = _database.GetTable<Schedule>().ToArray().Select(_nodeNameService.GetScheduleId).ToHashSet();
        var prefix = _nodeNameService.GetNodeName() + "_";
        using var connection = _jobStorage.GetConnection();
        foreach (var recurringJob in connection.GetRecurringJobs())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (recurringJob.Id.StartsWith(prefix) && !scheduleIds.Contains(recurringJob.Id))
                _recurringJobManager.RemoveIfExists(recurringJob.Id);
        }

        return Task.CompletedTask;
    }

    public void ScheduleScriptJob(Script script, Schedule schedule)
    {
        AddSchedule(schedule, GetQueueName(schedule), script?.FullPath ?? schedule.Script);
    }

    public void ScheduleWorkflowJob(Workflow workflow, Schedule schedule)
    {
        var options = GetQueueName(schedule);
        options.WorkflowName = workflow.Name;
        AddSchedule(schedule, options, null);
    }

    public void ScheduleTestJob(Schedule schedule)
    {
        AddSchedule(schedule, GetQueueName(schedule), null);
    }

    private void AddSchedule(Schedule schedule, ExecutionOptions options, string script)
    {
        options.Script = script ?? options.Script;
        var id = _nodeNameService.GetScheduleId(schedule);
        if (schedule.Paused)
        {
            _recurringJobManager.RemoveIfExists(id);
            return;
        }

        if (schedule.OneTime != null || schedule.Continuous)
        {
            // A continuous schedule runs now, then again Delay after each run ends (RunScheduleAsync);
            // like a one-time schedule its pending run is kept in the hash that removal reads.
            _recurringJobManager.RemoveIfExists(id);
            if (schedule.Continuous)
                RemoveOneTimeSchedule(schedule);
            var delay = schedule.Continuous ? TimeSpan.Zero : schedule.OneTime.Value.ToUniversalTime() - DateTime.UtcNow;
            ScheduleRun(schedule, options, delay);
            return;
        }

        var cron = schedule.ToCron();
        var timeZone = string.IsNullOrEmpty(schedule.TimeZoneString) ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(schedule.TimeZoneString);
        _recurringJobManager.AddOrUpdate(id, HangfireJob.FromExpression<JobService>(x => x.RunScheduleAsync(options, schedule.Id), options.Queue), cron, new RecurringJobOptions { TimeZone = timeZone });
    }

    private void ScheduleRun(Schedule schedule, ExecutionOptions options, TimeSpan delay)
    {
        var jobId = _backgroundJobClient.Create(HangfireJob.FromExpression<JobService>(x => x.RunScheduleAsync(options, schedule.Id), options.Queue), new ScheduledState(delay > TimeSpan.Zero ? delay : TimeSpan.Zero));
        using var connection = _jobStorage.GetConnection();
        connection.SetRangeInHash(OneTimeScheduleHash + schedule.Name, new Dictionary<string, string> { ["JobId"] = jobId, ["Schedule"] = schedule.Name });
    }

    /// <summary>
    /// What a schedule runs: its script (or workflow) through the job invoker, as the schedule's
    /// identity, with its parameters. While a run of the schedule is still going, another is skipped.
    /// A continuous schedule waits for its run to end and queues the next one Delay later, unless
    /// the schedule was paused, changed or removed meanwhile.
    /// </summary>
    [AutomaticRetry(Attempts = 0)]
    public async Task RunScheduleAsync(ExecutionOptions options, long scheduleId)
    {
        var schedule = _database.GetTable<Schedule>().FirstOrDefault(m => m.Id == scheduleId);
        if (schedule == null || schedule.Paused)
            return;

        // A schedule whose Condition is not met creates no job; a one-time or continuous one is removed as after a run.
        if (!_serviceProvider.GetRequiredService<JobDispatcher>().ConditionMet(schedule, _database.GetTable<Script>().FirstOrDefault(m => m.FullPath == options.Script)))
        {
            if (schedule.OneTime != null || schedule.Continuous)
                RemoveOneTimeSchedule(schedule);
            return;
        }

        if (_database.GetTable<Job>().Any(m => m.ScheduleId == schedule.Id && (m.Status == JobStatus.Running || m.Status == JobStatus.Queued)))
        {
            _logger.LogInformation("Schedule {Schedule} still has a job running; this run is skipped.", schedule.Name);
            return;
        }

        var context = new JobContext
        {
            ScriptFullPath = options.Script,
            ScheduleId = schedule.Id,
            Environment = schedule.Environment,
            Credential = options.Credential,
            Computer = schedule.Computer,
            ComputerGroup = options.ComputerGroup,
            ComputerGroupInvocationType = options.ComputerGroupInvocationType,
            ArchiveJobAfterCompletion = schedule.ArchiveJobAfterCompletion,
            Source = JobSource.Scheduled,
            JobParameters = (options.ScheduleParameters ?? schedule.Parameters ?? new List<ScheduleParameter>())
                .Select(m => new JobParameter { Name = m.Name, Value = m.Value, Type = m.Type, IsVariable = m.Variable }).ToList()
        };

        var invoker = _serviceProvider.GetRequiredService<IJobInvokerService>();
        var response = options.WorkflowName != null ? await invoker.InvokeWorkflow(context) : await invoker.InvokeScript(context);

        await _database.GetTable<Schedule>().UpdateAsync(schedule.Id, x => x.LastRun = DateTime.UtcNow);
        if (schedule.OneTime != null)
            RemoveOneTimeSchedule(schedule);

        if (schedule.Continuous)
        {
            if (response.ResultType == ResponseType.Success)
                await WaitAsync(response.JobId, m => m.Status.IsFinished(), -1);
            var fresh = _database.GetTable<Schedule>().FirstOrDefault(m => m.Id == schedule.Id);
            if (fresh != null && fresh.Continuous && !fresh.Paused && fresh.Equals(schedule))
                ScheduleRun(fresh, options, fresh.Delay ?? TimeSpan.Zero);
        }
    }

    /// <summary>
    /// Starts the jobs that listen for the event (triggers). Triggers are a licensed feature: an
    /// unlicensed server starts none unless the caller skips the check.
    /// </summary>
    public Job[] TriggerEvent(EventType eventType, object metadata = null, string metadataName = "data", bool skipLicenseCheck = false)
    {
        var triggers = _database.GetTable<Trigger>().Where(m => m.EventType == eventType).ToArray();
        if (triggers.Length == 0)
            return Array.Empty<Job>();

        if (!skipLicenseCheck && _serviceProvider.GetService<ILicenseService>()?.IsLicensed() != true)
        {
            _logger.LogDebug("Triggers for {EventType} are not run: the server is not licensed.", eventType);
            return Array.Empty<Job>();
        }

        var invoker = _serviceProvider.GetRequiredService<IJobInvokerService>();
        var jobs = new List<Job>();
        // A trigger runs its TriggerScript (older triggers: their Script). With a TriggerScript, the
        // Script/Scripts name the jobs whose events it answers (any job when none is named).
        foreach (var trigger in triggers.Where(m => !string.IsNullOrEmpty(m.TriggerScript ?? m.Script)))
        {
            var watched = string.IsNullOrEmpty(trigger.TriggerScript) ? null : (trigger.Scripts ?? new List<string>()).Append(trigger.Script).Where(m => !string.IsNullOrEmpty(m)).ToArray();
            if (metadata is Job eventJob && watched?.Length > 0 && !watched.Contains(eventJob.ScriptFullPath, StringComparer.OrdinalIgnoreCase))
                continue;

            var context = new JobContext
            {
                ScriptFullPath = trigger.TriggerScript ?? trigger.Script,
                Environment = trigger.Environment,
                Computer = trigger.Computer,
                Triggered = true,
                TriggerName = trigger.Name,
                Delay = trigger.Delay,
                Source = JobSource.Trigger,
                ArchiveJobAfterCompletion = trigger.ArchiveJobAfterCompletion,
                JobParameters = (trigger.Parameters ?? new List<ScheduleParameter>()).Select(m => new JobParameter { Name = m.Name, Value = m.Value, Type = m.Type, IsVariable = m.Variable }).ToList()
            };
            if (metadata != null)
                context.JobParameters.Add(new JobParameter { Name = metadataName, Value = System.Management.Automation.PSSerializer.Serialize(metadata, 2) });

            var response = invoker.InvokeScript(context).AsTask().GetAwaiter().GetResult();
            if (response.ResultType == ResponseType.Success)
                jobs.Add(_database.GetTable<Job>().Get(response.JobId));
        }

        return jobs.ToArray();
    }

    public void TriggerSchedule(Schedule schedule)
    {
        var options = GetQueueName(schedule);
        options.Script ??= schedule.Script;
        options.WorkflowName ??= schedule.Workflow;
        _backgroundJobClient.Create(HangfireJob.FromExpression<JobService>(x => x.RunScheduleAsync(options, schedule.Id), options.Queue), new EnqueuedState(options.Queue));
    }

    public string GetServerId(string computerName)
    {
        using var connection = _jobStorage.GetConnection();
        var queue = new string(computerName.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        return _jobStorage.GetMonitoringApi().Servers().FirstOrDefault(m => m.Queues.Contains(queue))?.Name;
    }

    public int GetServerWorkerCount(string computerName)
    {
        var queue = new string(computerName.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        return _jobStorage.GetMonitoringApi().Servers().Where(m => m.Queues.Contains(queue)).Sum(m => m.WorkersCount);
    }

    public Task<Job> WaitJobAsync(Job job, int timeoutSeconds = 30)
    {
        return WaitAsync(job.Id, m => m.Status.IsFinished(), timeoutSeconds);
    }

    public Task<Job> WaitForJobStateAsync(Job job, JobStatus status, int timeoutSeconds = 30)
    {
        return WaitAsync(job.Id, m => m.Status == status, timeoutSeconds);
    }

    public async Task<Job> WaitJobAsync(Script script, int timeoutSeconds = 30)
    {
        var job = _database.GetTable<Job>().Where(m => m.ScriptFullPath == script.FullPath).ToArray().OrderByDescending(m => m.Id).FirstOrDefault();
        return job == null ? null : await WaitJobAsync(job, timeoutSeconds);
    }

    /// <summary>
    /// Polls the job every 500 ms; after the timeout the job is returned as it is then. A negative
    /// timeout waits without limit (the workflow steps wait so for their child jobs).
    /// </summary>
    private async Task<Job> WaitAsync(long jobId, Func<Job, bool> done, int timeoutSeconds)
    {
        var deadline = timeoutSeconds < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(timeoutSeconds);
        var job = await _database.GetTable<Job>().GetAsync(jobId);
        while (job != null && !done(job) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(500);
            job = await _database.GetTable<Job>().GetAsync(jobId);
        }

        return job;
    }

    /// <summary>
    /// The job's host output, one line per record.
    /// </summary>
    public string GetJobLog(Job job)
    {
        return string.Join(Environment.NewLine, _database.GetTable<JobOutput>().Where(m => m.JobId == job.Id).ToArray().OrderBy(m => m.Timestamp).ThenBy(m => m.Id).Select(m => m.Message));
    }

    /// <summary>
    /// Answers the job's open feedback request (Read-Host); the waiting job goes on with the value.
    /// </summary>
    public void SetJobFeedback(Job job, string value)
    {
        var table = _database.GetTable<JobFeedback>();
        var feedback = table.Where(m => m.Job.Id == job.Id && !m.Complete).ToArray().OrderByDescending(m => m.Id).FirstOrDefault()
            ?? throw new InvalidOperationException($"Job {job.Id} is not waiting for feedback.");
        feedback.Data = value;
        feedback.Complete = true;
        table.Update(feedback);
    }

    public bool IsJobRunning(string jobId)
    {
        var state = _jobStorage.GetConnection().GetStateData(jobId)?.Name;
        return state == ProcessingState.StateName || state == EnqueuedState.StateName || state == ScheduledState.StateName;
    }

    public void StartBackgroundJobs()
    {
        ServiceProviderHangfireFilter.ScopeFactory = _serviceProvider.GetRequiredService<IServiceScopeFactory>();
        _serviceProvider.GetRequiredService<IJobProcessManager>().AddServerProcessAsync().GetAwaiter().GetResult();
    }

    public void StopBackgroundJobs()
    {
        StopBackgroundJobs(_nodeNameService.GetNodeName());
    }

    /// <summary>
    /// Stops the node's running jobs and drops the work still queued for it.
    /// </summary>
    public void StopBackgroundJobs(string computerName)
    {
        foreach (var job in _database.GetTable<Job>().Where(m => m.ComputerName == computerName && (m.Status == JobStatus.Running || m.Status == JobStatus.WaitingOnFeedback)).ToArray())
            CancelJobAsync(job.Id).GetAwaiter().GetResult();
        RemoveQueuedJobs(new string(computerName.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray()));
    }

    public void RemoveQueuedJobs(string jobs)
    {
        var monitoring = _jobStorage.GetMonitoringApi();
        foreach (var job in monitoring.EnqueuedJobs(jobs, 0, int.MaxValue))
            _backgroundJobClient.Delete(job.Key);
    }

    public async Task<bool> CancelJobAsync(long jobId)
    {
        var table = _database.GetTable<Job>();
        var job = await table.GetAsync(jobId);
        if (job == null || job.Status.IsFinished())
            return false;

        job.Status = JobStatus.Canceling;
        await table.UpdateAsync(job, x => x.Status);
        return true;
    }

    public async Task<int> CancelJobsAsync(IEnumerable<long> jobIds)
    {
        var count = 0;
        foreach (var jobId in jobIds)
        {
            if (await CancelJobAsync(jobId))
                count++;
        }

        return count;
    }

    public Task<int> CancelAllActiveJobsAsync()
    {
        var active = _database.GetTable<Job>().Where(m => m.Status == JobStatus.Queued || m.Status == JobStatus.Running || m.Status == JobStatus.WaitingOnFeedback || m.Status == JobStatus.InBreakpoint).ToArray().Select(m => m.Id).ToArray();
        return CancelJobsAsync(active);
    }

    public async Task ArchiveAll()
    {
        foreach (var job in _database.GetTable<Job>().Where(m => !m.Archived && m.Status != JobStatus.Running && m.Status != JobStatus.Queued).ToArray())
            await ArchiveJobAsync(job);
    }

    public async Task ArchiveJobAsync(Job job)
    {
        job.Archived = true;
        await _database.GetTable<Job>().UpdateAsync(job, x => x.Archived);
    }

    public async Task LoadOneTimeSchedulesAsync()
    {
        foreach (var schedule in _database.GetTable<Schedule>().Where(m => m.OneTime != null).ToArray())
        {
            if (schedule.OneTime.Value.ToUniversalTime() < DateTime.UtcNow)
                continue;
            using var connection = _jobStorage.GetConnection();
            if (connection.GetAllEntriesFromHash(OneTimeScheduleHash + schedule.Name) == null)
                ScheduleScriptJob(new Script { FullPath = schedule.Script }, schedule);
        }

        await Task.CompletedTask;
    }

    public Task SyncOneTimeSchedulesAsync()
    {
        return LoadOneTimeSchedulesAsync();
    }

    public Task<IDisposable> AcquireOneTimeScheduleLockAsync()
    {
        var connection = _jobStorage.GetConnection();
        var handle = connection.AcquireDistributedLock(OneTimeScheduleLock, TimeSpan.FromSeconds(30));
        return Task.FromResult<IDisposable>(new LockHandle(handle, connection));
    }

    public Task<Schedule> RestoreOneTimeScheduleAsync(string name)
    {
        using var connection = _jobStorage.GetConnection();
        var entries = connection.GetAllEntriesFromHash(OneTimeScheduleHash + name);
        return Task.FromResult(entries == null ? null : _database.GetTable<Schedule>().FirstOrDefault(m => m.Name == name));
    }

    public Task RemoveMirroredOneTimeScheduleAsync(string name, string sourceModule)
    {
        var schedule = _database.GetTable<Schedule>().FirstOrDefault(m => m.Name == name && m.SourceModule == sourceModule);
        if (schedule != null)
            RemoveOneTimeSchedule(schedule);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Drops the schedule's pending run. A one-time schedule goes with it, after its run or when it
    /// is removed (ScheduleService.DeleteAsync deletes only continuous ones itself).
    /// </summary>
    public void RemoveOneTimeSchedule(Schedule schedule)
    {
        using var connection = _jobStorage.GetConnection();
        var key = OneTimeScheduleHash + schedule.Name;
        var entries = connection.GetAllEntriesFromHash(key);
        if (entries != null && entries.TryGetValue("JobId", out var jobId))
            _backgroundJobClient.Delete(jobId);

        using var transaction = connection.CreateWriteTransaction();
        transaction.RemoveHash(key);
        transaction.Commit();
        if (schedule.OneTime != null && !schedule.Continuous)
            _database.Delete(schedule);
    }

    public int GetQueueLength(string queue)
    {
        return (int)_jobStorage.GetMonitoringApi().EnqueuedCount(queue);
    }

    /// <summary>
    /// How a schedule's runs are queued: on the node the schedule names, else this node.
    /// </summary>
    public ExecutionOptions GetQueueName(Schedule schedule)
    {
        var node = string.IsNullOrEmpty(schedule.Computer) ? _nodeNameService.GetNodeName() : schedule.Computer;
        return new ExecutionOptions
        {
            Script = schedule.Script,
            Schedule = schedule.Name,
            Credential = schedule.Credential,
            IdentityId = _database.GetTable<Identity>().FirstOrDefault(m => m.Name == schedule.Identity)?.Id,
            Queue = new string(node.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray()),
            ComputerGroup = schedule.ComputerGroup,
            ComputerGroupInvocationType = schedule.ComputerGroupInvocationType,
            WorkflowName = schedule.Workflow,
            ScheduleParameters = schedule.Parameters
        };
    }

    private sealed class LockHandle(IDisposable handle, IStorageConnection connection) : IDisposable
    {
        public void Dispose()
        {
            handle.Dispose();
            connection.Dispose();
        }
    }
}
