/*
 * Runs PowerShell scripts as tracked jobs. The schedule entry point checks the script, the
 * schedule, maintenance mode and an optional condition script, then inserts a Job row and passes
 * its id to the job overload. That overload wraps TryExecute with profiling, failure marking,
 * retries and rescheduling of continuous schedules. TryExecute prepares parameters and an optional
 * security context, then calls ExecutePowerShell, which picks an integrated, minimal or gRPC
 * execution service, builds the request and starts a timeout watcher thread. The Job database row
 * is the shared state: every stage re-reads it, and other stages write to it while the script
 * runs.
 */
using System.Data;
using System.IO;
using System.Linq.Expressions;
using System.Management.Automation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Services;
using StackExchange.Profiling;
using Universal.Server.Services;
using UniversalAutomation.Common.Interfaces;
using UniversalAutomation.Services;
using YamlDotNet.Core.Tokens;

namespace UniversalAutomation
{
	 public class ExecutionService
	 {
		  private IDatabase _database;
		  private readonly ILogger _logger;
		  /// <summary>
		  /// Each lookup of this computer's record and each ComputerName default goes through the
		  /// node name this service returns.
		  /// </summary>
		  private readonly INodeNameService _nodeNameService;
		  private IPowerShellResolver _powershellResolver;
		  private IConfigurationService _configurationService;
		  private INotificationService _notificationService;
		  private IEnvironmentService _environmentService;
		  private IJobService _jobService;
		  private IMemoryCache _memoryCache;
		  /// <summary>
		  /// ExecutePowerShell takes the first service whose ExecutionServiceType matches the
		  /// chosen environment, and First throws if none is registered.
		  /// </summary>
		  private IEnumerable<IExecutionService> _executionServices;
		  /// <summary>
		  /// Holds the per-job security contexts that TryExecute creates for scheduled runs and
		  /// removes after execution.
		  /// </summary>
		  private IIntegratedAuthCache _authCache;
		  private IServiceProvider _serviceProvider;

		  public ExecutionService(IDatabase database, ILogger<ExecutionService> logger, IPowerShellResolver powershellResolver, IConfigurationService configurationService, INotificationService notificationService, IEnvironmentService environmentService, IJobService jobService, IMemoryCache memoryCache, IEnumerable<IExecutionService> executionServices, IIntegratedAuthCache authCache, IServiceProvider serviceProvider)
		  {
			   _database = database;
			   _powershellResolver = powershellResolver;
			   _configurationService = configurationService;
			   _notificationService = notificationService;
			   _environmentService = environmentService;
			   _jobService = jobService;
			   _memoryCache = memoryCache;
			   _executionServices = executionServices;
			   _authCache = authCache;
			   _serviceProvider = serviceProvider;
			   this._logger = logger;
			   // The node name service is resolved from the provider rather than taken as a
			   // constructor parameter.
			   _nodeNameService = _serviceProvider.GetRequiredService<INodeNameService>();
		  }

		  [CustomQueue]
		  public async Task Execute(ExecutionOptions executionOptions)
		  {
				var script = _database.GetTable<Script>().FirstOrDefault(m => m.FullPath == executionOptions.Script || m.Name == executionOptions.Script);
				// The identity is loaded only when the options carry an IdentityId.
				var identity = executionOptions.IdentityId == null ? null : _database.Get<Identity>(executionOptions.IdentityId.Value);
				var schedule = _database.GetTable<Schedule>().FirstOrDefault(m => m.Name == executionOptions.Schedule);

				if (script == null)
				{
					 _logger.LogError($"Script {executionOptions.Script} not found.");
					 return;
				}

				if (schedule == null)
				{
					 _logger.LogError($"Schedule {executionOptions.Schedule} not found.");
					 return;
				}

				// No jobId is passed because no job exists yet, so this call only reads the
				// maintenance flag.
				if (IsInMaintenance())
				{
					 _logger.LogWarning($"Skipping schedule because the computer is in maintenance mode.");
					 await RemoveOneTimeJob(executionOptions);
					 return;
				}

				// The condition runs in its own runspace with $Script and $Schedule set, so the
				// condition block can read them through & $SB. Its output is converted to bool,
				// and FirstOrDefault yields false when there is no output, so a condition that
				// returns nothing also skips the run.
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

								var result = ps.Invoke<bool>().FirstOrDefault();
								if (result == false)
								{
									 _logger.LogInformation($"Condition for schedule {schedule.Id} was not met. Not running scheduled job.");
									 await RemoveOneTimeJob(executionOptions);
									 return;
								}
						  }
					 }
				}

				// While a job for this schedule is still Running, the trigger does nothing at all,
				// and the one-time schedule is not removed either.
				var existingJob = _database.Jobs.Where(m => m.Status == JobStatus.Running && m.ScheduleId == schedule.Id)
					 .FirstOrDefault();

				if (existingJob == null)
				{
					 if (identity != null)
						  identity = _database.Identities.Get(identity.Id);

					 // A "System" identity is created on first use and serves as the owner when
					 // the options give no identity.
					 var systemIdentity = _database.Identities.Where(m => m.Name == "System").FirstOrDefault() ??
											   _database.Identities.Insert(new Identity { Name = "System" });

					 // The Computer lookup uses First, so it throws when no computer row matches
					 // this node's name.
					 var job = new Job
					 {
						  Identity = identity ?? systemIdentity,
						  ScriptFullPath = script.FullPath,
						  CreatedTime = DateTime.UtcNow,
						  Credential = script.Credential,
						  ErrorPreference = script.ErrorAction,
						  Computer = (await _database.Computers.WhereAsync(m => m.Name == _nodeNameService.GetNodeName())).First()
					 };

					 // A credential in the options overrides the script's credential.
					 if (!string.IsNullOrEmpty(executionOptions.Credential))
					 {
						  job.Credential = executionOptions.Credential;
					 }

					 job.Schedule = schedule.Name;
					 job.ScheduleId = schedule.Id;

					 // The script's environment takes precedence over the schedule's. When both
					 // are empty, Environment stays unset and ExecutePowerShell falls back to the
					 // default environment.
					 if (!string.IsNullOrEmpty(script.Environment))
					 {
						  job.Environment = script.Environment;
					 }
					 else if (!string.IsNullOrEmpty(schedule.Environment))
					 {
						  job.Environment = schedule.Environment;
					 }

					 // The job is inserted before any random delay, so it already has an id and a
					 // row during the wait.
					 await _database.Jobs.InsertAsync(job);

					 if (schedule?.RandomDelay == true)
					 {
						  var random = new Random();

						  // Random.Next excludes its upper bound. A maximum of 60 gives 0 to 59
						  // seconds, and a maximum of 0 gives 0. The delay blocks the calling
						  // thread.
						  var seconds = random.Next(0, schedule.RandomDelayMaximum);
						  _logger.LogInformation("Random delay is enabled for this schedule. Delaying job by {0} seconds", seconds);
						  Task.Delay(seconds * 1000).GetAwaiter().GetResult();
					 }

					 // The job runs to completion inline, and only after that is the one-time
					 // schedule removed.
					 await Execute(job.Id, schedule.Id);
					 await RemoveOneTimeJob(executionOptions);
				}
		  }

		  /// <summary>
		  /// Re-reads the schedule by name and asks the job service to remove it when it is
		  /// one-time or continuous. An unknown name does nothing.
		  /// </summary>
		  private async Task RemoveOneTimeJob(ExecutionOptions options)
		  {
				await Task.CompletedTask;
				var schedule = _database.GetTable<Schedule>().FirstOrDefault(m => m.Name == options.Schedule);
				if (schedule != null)
				{
					 if (schedule.OneTime != null || schedule.Continuous)
					 {
						  _jobService.RemoveOneTimeSchedule(schedule);
					 }
				}
		  }

		  /// <summary>
		  /// Hangfire's own retries are disabled. Retries are driven by the script's RetryLimit in
		  /// the finally block below.
		  /// </summary>
		  [Hangfire.AutomaticRetry(Attempts = 0)]
		  [CustomQueue]
		  public async Task Execute(long jobId, long? scheduleId)
		  {
				var job = _database.Get<Job>(jobId);
				// The schedule is null for runs that are not scheduled, which turns off the
				// schedule parameters, the security context and the continuous rescheduling.
				var schedule = scheduleId == null ? null : _database.Get<Schedule>(scheduleId.Value);

				// With a jobId, IsInMaintenance also marks the job Canceled and sets its EndTime
				// before this method returns.
				if (IsInMaintenance(jobId: job.Id))
				{
					 _logger.LogWarning("Job {0} was canceled because the computer is in maintenance mode.", jobId);
					 return;
				}

				try
				{
					 try
					 {
						  // The profiler is stopped only when TryExecute returns normally.
						  var profiler = MiniProfiler.StartNew($"JobProfiler/{job.Id}");
						  await TryExecute(job, schedule);
						  await profiler.StopAsync(false);
					 }
					 catch (Exception ex)
					 {
						  _logger.LogInformation($"Error executing job {job.Id}: {ex.Message} {ex.StackTrace} {ex.GetType()}");
						  // The job is reloaded because TryExecute worked on its own copy. The
						  // stored row then gets the failure time, status and message, and
						  // JobFailed is raised.
						  job = _database.Jobs.Where(m => m.Id == job.Id).First();

						  job.EndTime = DateTime.UtcNow;
						  job.Status = JobStatus.Failed;
						  job.StatusDescription = $"Error executing job: {ex.Message}";

						  await _database.Jobs.UpdateAsync(job);
						  _jobService.TriggerEvent(EventType.JobFailed, job);
					 }
				}
				finally
				{
					 // This runs on both the success and failure paths. When the script can no
					 // longer be found, both the retry and the rescheduling are skipped.
					 var script = _database.Scripts.GetScript(job.ScriptFullPath);
					 if (script != null)
					 {
						  // Reload the job
						  var retryJob = _database.Jobs.Where(m => m.Id == job.Id).Include(m => m.AppToken).First();

						  // A retry happens only for Failed or TimedOut jobs while RetryCount is
						  // below RetryLimit. With RetryLimit 3, a count of 2 retries and a count
						  // of 3 does not. A RetryLimit of 0 never retries. The retry runs through
						  // IJobInvokerService in a new scope.
						  if (retryJob.Status == JobStatus.Failed || retryJob.Status == JobStatus.TimedOut)
						  {	
								// Determine if we should retry this job
								if (script.RetryLimit > 0 && retryJob.RetryCount < script.RetryLimit)
								{
									 _logger.LogInformation($"Retrying job {retryJob.Id}. Retry count {retryJob.RetryCount} of {script.RetryLimit}");

									 using (var session = _serviceProvider.CreateScope())
									 {
										  var retryService = session.ServiceProvider.GetRequiredService<IJobInvokerService>();
										  await retryService.RetryJob(retryJob);
									 }
								}
						  }

						  // Handle schedule completion if ended
						  if (schedule != null)
						  {
								// The schedule is queued again only when it still exists, the copy
								// loaded at start is Continuous, the fresh copy Equals that copy,
								// and the schedule is not paused.
								var freshSchedule = await _database.Schedules.GetAsync(schedule.Id);

								if (freshSchedule != null && schedule.Continuous == true && freshSchedule.Equals(schedule) &&
									freshSchedule.Paused == false)
								{
									 _jobService.ScheduleJob(script, schedule);
								}
						  }
					 }
				}
		  }

		  /// <summary>
		  /// This computer is in maintenance only when a computer row matches the node name and its
		  /// Maintenance flag is set. When a jobId is given, the job is also marked Canceled with a
		  /// status description and an EndTime.
		  /// </summary>
		  private bool IsInMaintenance(long? jobId = null)
		  {
				var computer = _database.Computers.Where(m => m.Name == _nodeNameService.GetNodeName()).FirstOrDefault();
				var maintenance = computer?.Maintenance ?? false;

				if (!maintenance)
				{
					 return false;
				}
				else
				{
					 if (jobId != null)
					 {
						  _logger.LogWarning("Job {0} was canceled because the computer is in maintenance mode.", jobId);

						  var job = _database.Jobs.Get(jobId.Value);
						  job.Status = JobStatus.Canceled;
						  job.StatusDescription = "Job was canceled because the computer is in maintenance mode.";
						  job.EndTime = DateTime.UtcNow;
						  _database.Jobs.Update(job);						  

					 }
					 return true;
				}
		  }

		  /// <summary>
		  /// For batch jobs, polls the child jobs once a second until every child has an EndTime
		  /// other than DateTime.MinValue. During polling, Running or WaitingOnFeedback on any
		  /// child is copied to the parent. With no children the loop is skipped and Success is
		  /// true, because All returns true on an empty set.
		  /// </summary>
		  private ExecuteScriptResponse TrackChildJobs(Job parentJob)
		  {
				var jobs = _database.Jobs.Where(m => m.ParentJob.Id == parentJob.Id).ToArray();

				while (jobs.Any(m => m.EndTime == DateTime.MinValue))
				{
					 // The wait blocks the current thread rather than yielding.
					 Task.Delay(1000).ConfigureAwait(true).GetAwaiter().GetResult();
					 jobs = _database.Jobs.Where(m => m.ParentJob.Id == parentJob.Id).ToArray();

					 if (jobs.Any(m => m.Status == JobStatus.Running))
					 {
						  parentJob.Status = JobStatus.Running;
						  _database.Jobs.Update(parentJob);
					 }

					 if (jobs.Any(m => m.Status == JobStatus.WaitingOnFeedback))
					 {
						  parentJob.Status = JobStatus.WaitingOnFeedback;
						  _database.Jobs.Update(parentJob);
					 }
				}

				// Canceled is checked after Warning, so when children have both statuses the
				// parent is saved as Canceled.
				if (jobs.Any(m => m.Status == JobStatus.Warning))
				{
					 parentJob.Status = JobStatus.Warning;
					 _database.Jobs.Update(parentJob);
				}

				if (jobs.Any(m => m.Status == JobStatus.Canceled))
				{
					 parentJob.Status = JobStatus.Canceled;
					 _database.Jobs.Update(parentJob);
				}

				// Success is false as soon as any child Failed.
				return new ExecuteScriptResponse
				{
					 Success = jobs.All(m => m.Status != JobStatus.Failed)
				};
		  }

		  private async Task TryExecute(Job job, Schedule? schedule)
		  {
				var jobId = job.Id;

				// QueryAsync runs the callback against the job table, and Items holds the single
				// job loaded with its Parameters.
				var query = await _database.GetTable<Job>().QueryAsync(async query =>
				{
					 // Load a fresh Job so the Job variable is not automatically updated
					 job = await query.Include(m => m.Parameters).FirstAsync(m => m.Id == jobId);
					 
					 return new QueryResult<Job>
					 {
						  Items = new[] { job }
					 };
				});

				job = query.Items.First();
				job.StartTime = DateTime.UtcNow;
				// Assumes that a settings row exists, because First throws otherwise.
				var settings = _database.Settings.First();
				
				// A RunId is assigned only when the setting is on, and an existing RunId is kept.
				if (settings.JobRunId == true)
				{
					 if (job.RunId == null)
					 {
						  job.RunId = Guid.NewGuid();
					 }
				}

				_logger.LogInformation($"Job {jobId} started.");

				// Check for cancelation
				_logger.LogTrace($"Checking {jobId} for canceled job.");
				// A job canceled before it starts returns here without raising any event and
				// without an EndTime being set by this method.
				if (job.Status == JobStatus.Canceled)
				{
					 _logger.LogInformation($"Job {jobId} was canceled.");
					 return;
				}

				var script = _database.Scripts.GetScript(job.ScriptFullPath);
				if (script == null)
				{
					 // The exception reaches Execute(long, long?), which marks the job Failed.
					 throw new Exception("Unknown script: " + job.ScriptFullPath);
				}

				// By default the parameters stored with the job are used. Schedule parameters
				// replace them and are also saved as JobParameter rows, with the schedule's
				// Variable flag mapped to IsVariable.
				var parameters = _database.Where<JobParameter>(m => m.Job.Id == jobId);

				if (schedule?.Parameters != null)
				{
					 parameters = schedule.Parameters.Select(m => new JobParameter
					 {
						  Job = job,
						  Name = m.Name,
						  Value = m.Value,
						  Type = m.Type,
						  IsVariable = m.Variable
					 }).ToArray();

					 foreach (var parameter in parameters)
					 {
						  await _database.JobParameters.InsertAsync(parameter);
					 }
				}

				// The computer name and the Running status are saved before the start events are
				// raised.
				job.ComputerName = _nodeNameService.GetNodeName();
				job.Status = JobStatus.Running;

				await _database.Jobs.UpdateAsync(job);

				// The callback collects the script's output records in OutputQueue, which is
				// drained after execution.
				var callback = new ExecutionCallback(jobId, _serviceProvider, _logger, _jobService, _notificationService,
					 _memoryCache);

				_jobService.TriggerEvent(EventType.JobStarted, job);
				await _notificationService.JobStarted(job);

				var appSettings = _configurationService.GetSettings();

				// A per-job security context is created only for scheduled runs under the
				// Permissive model. It is removed once ExecutePowerShell returns or throws.
				if (schedule != null && appSettings.Api.SecurityModel == "Permissive")
				{
					 // The context id is set on the in-memory job for ExecutePowerShell and is
					 // also written to the stored row.
					 job.SecurityContextId = _authCache.CreateContext().Id;
					 await _database.Jobs.UpdateWhereAsync(m => m.Id == jobId, job1 => job1.SecurityContextId = job.SecurityContextId);
				}

				ExecuteScriptResponse response;
				try
				{
					 // The finally block removes the context whether execution returns or throws.
					 response = await ExecutePowerShell(script, parameters, job, schedule, callback);
				}
				finally
				{
					 if (job.SecurityContextId != null)
					 {
						  _authCache.Remove(job.SecurityContextId.Value);
					 }
				}

				// Refresh the job
				job = _database.GetTable<Job>().First(m => m.Id == jobId);

				// Cancelling becomes Canceled, and TimedOut, which the timeout watcher sets, is
				// kept. Any other status follows response.Success.
				if (job.Status == JobStatus.Cancelling)
				{
					 job.Status = JobStatus.Canceled;
				} else if (job.Status != JobStatus.TimedOut)
				{
					 job.Status = response.Success ? JobStatus.Completed : JobStatus.Failed;
				}

				_logger.LogDebug($"Job {job.Id} status {job.Status}.");

				// The callback is disposed before OutputQueue is drained, and the drained records
				// are saved with a single InsertRangeAsync.
				await callback.DisposeAsync();

				var queue = new List<JobOutput>();

				while (callback.OutputQueue.TryDequeue(out JobOutput output))
				{
					 queue.Add(output);
				}

				await _database.JobOutput.InsertRangeAsync(queue);

				var strings = new List<string>();

				// The Data strings of all pipeline items are merged by CliXmlUtils.Merge into one
				// record whose JobId and Id are both the job id. Nothing is stored when there is
				// no output.
				foreach (var item in response.ScriptOutput)
				{
					 strings.Add(item.Data);
				}

				if (strings.Any())
				{
					 await _database.JobPipelineFiles.InsertAsync(new JobPipelineOutput
					 {
						  Data = CliXmlUtils.Merge(strings),
						  JobId = job.Id,
						  Id = jobId
					 });
				}

				// The first Warning record turns the status into Warning and becomes the job
				// Output, unless the job Failed, TimedOut or was Canceled.
				var outputType = _database.JobOutput
					 .Where(m => m.Job.Id == jobId && m.Type == DataStreamType.Warning).FirstOrDefault();

				if (outputType != null)
				{
					 if (job.Status != JobStatus.Failed && job.Status != JobStatus.TimedOut && job.Status != JobStatus.Canceled)
					 {
						  job.Status = JobStatus.Warning;
						  job.Output = outputType.Message;
						  await _database.Jobs.UpdateAsync(job);
					 }
				}

				// The Error check runs after the Warning check, so when both streams have records,
				// a job that is not failed, timed out or canceled ends as Error with the error message.
				var informationOutputType = _database.JobOutput
					 .Where(m => m.Job.Id == jobId && m.Type == DataStreamType.Error).FirstOrDefault();

				if (informationOutputType != null)
				{
					 if (job.Status != JobStatus.Failed && job.Status != JobStatus.TimedOut && job.Status != JobStatus.Canceled)
					 {
						  job.Status = JobStatus.Error;
						  job.Output = informationOutputType.Message;
						  await _database.Jobs.UpdateAsync(job);
					 }
				}

				// For a failed job, the response error becomes both Output and StatusDescription.
				if (job.Status == JobStatus.Failed)
				{
					 job.Output = response.Error;
					 job.StatusDescription = response.Error;
					 await _database.Jobs.UpdateAsync(job);

					 _logger.LogDebug($"Job {job.Id} error {response.Error}.");
				}

				job.EndTime = DateTime.UtcNow;

				if (job.Status == JobStatus.Running)
					 job.Status = JobStatus.Completed;

				await _database.Jobs.UpdateAsync(job);

				// The job is reloaded and its final status picks one event: Canceled raises
				// JobCanceled, Completed, Warning or Error raise JobFinished, Failed raises
				// JobFailed, and TimedOut raises ScriptTimeout.
				job = _database.Jobs.Where(m => m.Id == jobId).First();
				_logger.LogInformation($"Job {job.Id} completed");

				if (job.Status == JobStatus.Canceled)
				{
					 _jobService.TriggerEvent(EventType.JobCanceled, job);
				}
				else if (job.Status is JobStatus.Completed or JobStatus.Warning or JobStatus.Error)
				{
					 _jobService.TriggerEvent(EventType.JobFinished, job);
				}
				else if (job.Status == JobStatus.Failed)
				{
					 _jobService.TriggerEvent(EventType.JobFailed, job);
				}
				else if (job.Status == JobStatus.TimedOut)
				{
					 _jobService.TriggerEvent(EventType.ScriptTimeout, job);
				}
		  }

		  /// <summary>
		  /// Runs on its own thread with its own scope and database. Because the method is async
		  /// void, all exceptions are caught and logged here. The timeout is in minutes: the
		  /// script's TimeOut takes precedence over the schedule's Timeout, and 0 means no limit.
		  /// </summary>
		  private async void CheckForTimeout(Job job, Schedule schedule, IExecutionService executionService)
		  {
				try
				{
					 using (var scope = _serviceProvider.CreateScope())
					 {
						  var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
						  var currentJob = database.Jobs.Get(job.Id);
						  var script = database.Scripts.GetScript(job.ScriptFullPath);

						  double timeout = 0;
						  if (script.TimeOut != 0)
						  {
								timeout = script.TimeOut;
						  }
						  else if (schedule != null && schedule.Timeout != 0)
						  {
								timeout = schedule.Timeout;
						  }

						  if (currentJob == null)
						  {
								return;
						  }

						  // Polls once a second while the job is Queued, Running or
						  // WaitingOnFeedback. With a timeout of 5 and a start at 10:00 UTC, the
						  // first poll after 10:05 saves TimedOut with "Job timed out after 5
						  // minutes.", and that status ends the loop.
						  while (currentJob.Status is JobStatus.Queued or JobStatus.Running or JobStatus.WaitingOnFeedback)
						  {
								System.Threading.Thread.Sleep(1000);
								currentJob = database.Jobs.Get(job.Id);

								if (timeout != 0)
								{
									 var endTime = currentJob.StartTime.ToUniversalTime().AddMinutes(timeout);

									 if (DateTime.Compare(DateTime.UtcNow, endTime) > 0)
									 {
										  currentJob.Status = JobStatus.TimedOut;
										  currentJob.StatusDescription =
												$"Job timed out after {timeout} minute{(timeout == 1 ? "" : "s")}.";
										  database.Jobs.Update(currentJob);
									 }
								}
						  }

						  // A Cancelling or TimedOut status is turned into a real cancellation on
						  // the execution service that runs the script.
						  if (currentJob.Status is JobStatus.Cancelling or JobStatus.TimedOut)
						  {
								await executionService.CancelJobAsync();
						  }
					 }
				}
				catch (Exception ex)
				{
					 _logger.LogError(ex, "Error in job thread");
				}
		  }

		  /// <summary>
		  /// Resolves the execution environment, builds the request with its variables and
		  /// parameters, starts the timeout watcher and runs the script. A scope is created for
		  /// per-run services.
		  /// </summary>
		  private async Task<ExecuteScriptResponse> ExecutePowerShell(Script script,
				IEnumerable<JobParameter> parameters, Job job, Schedule schedule, ExecutionCallback callback)
		  {
				using var scope = _serviceProvider.CreateScope();

				// Batch jobs run no script themselves and only track their children.
				if (job.Batch)
				{
					 return TrackChildJobs(job);
				}

				var settings = _database.Settings.First();
				ExecutionEnvironment environmentResult;
				// Precedence: the job's environment comes first ("integrated" is matched
				// case-insensitively and taken from the database or created by default), then a
				// non-integrated default from settings, then integrated. When the resolver finds
				// nothing, a failure response carrying the environment name is returned.
				if (job.Environment != null)
				{
					 if (job.Environment.Equals("integrated", StringComparison.OrdinalIgnoreCase))
						  environmentResult = _database.ExecutionEnvironments
								 .Where(m => m.Name == "integrated").FirstOrDefault() ??
												 new ExecutionEnvironment("integrated");
					 else
					 {
						  environmentResult = _powershellResolver.GetPowerShellVersion(job.Environment);
						  if (environmentResult == null)
						  {
								return new ExecuteScriptResponse
								{
									 Error = "Failed to locate PowerShell version: " + job.Environment,
									 Success = false
								};
						  }
					 }
				}
				else if (!String.IsNullOrEmpty(settings.DefaultEnvironment) && !settings.DefaultEnvironment.Equals("integrated", StringComparison.OrdinalIgnoreCase))
				{
					 environmentResult = _powershellResolver.GetPowerShellVersion(settings.DefaultEnvironment);
					 if (environmentResult == null)
					 {
						  return new ExecuteScriptResponse
						  {
								Error = "Failed to locate PowerShell version: " + settings.DefaultEnvironment,
								Success = false
						  };
					 }
				}
				else
				{
					 environmentResult = _database.ExecutionEnvironments
											  .Where(m => m.Name == "integrated").FirstOrDefault() ??
										new ExecutionEnvironment("integrated");
				}

				// Script tags are joined with "|", so ["a","b"] becomes "a|b". They are saved by
				// the UpdateAsync below.
				if (script.Tag?.Any() == true)
				{
					 job.Tags = String.Join("|", script.Tag.Select(m => m));
				}
                
				IExecutionService executionService;

				// Integrated runs inside this server process, so its process id is recorded.
				// Minimal environments use the Minimal service, and all others use gRPC.
				if (environmentResult.Name.Equals("integrated", StringComparison.OrdinalIgnoreCase))
				{
						 job.ProcessId = Environment.ProcessId;
						 _database.Update(job);
						 executionService =
							  _executionServices.First(m => m.ExecutionServiceType == ExecutionServiceType.Integrated);
				}
				else if (environmentResult.Minimal)
				{
					 executionService =
						  _executionServices.First(m => m.ExecutionServiceType == ExecutionServiceType.Minimal);
				}
				else
				{
					 executionService =
						  _executionServices.First(m => m.ExecutionServiceType == ExecutionServiceType.Grpc);
				}

				callback.Environment = environmentResult;
				job.Environment = environmentResult.Name;
				// StartTime and CreatedTime are both reset to the moment execution actually
				// begins.
				job.StartTime = DateTime.UtcNow;
				job.CreatedTime = DateTime.UtcNow;
				
				await _database.Jobs.UpdateAsync(job);

				var pathService = scope.ServiceProvider.GetRequiredService<PowerShellUniversal.Platform.IPathService>();
				var path = pathService.GetScriptPath(script);

				// The environment configuration comes from the script's path and the environment,
				// and all global variables are appended to it.
				var environment = await _environmentService.GetEnvironmentConfigAsync(path, environmentResult);

				var variableResolver = scope.ServiceProvider.GetRequiredService<IVariableResolver>();
				foreach (var variable in variableResolver.GetVariables("*", VariableScope.Global))
				{
					 environment.Variables.Add(variable);
				}

				var computerName = _nodeNameService.GetNodeName();

				// The ComputerName set in TryExecute overrides the node name.
				if (!String.IsNullOrEmpty(job.ComputerName))
				{
					 computerName = job.ComputerName;
				}

				var apiUrl = _configurationService.GetSetting(ConfigurationSetting.ApiUrl);

				var workingDirectory = _configurationService.GetSetting(ConfigurationSetting.WorkspacePath);

				// A rooted working directory is used as is. A relative one is combined with the
				// workspace path, so "scripts" becomes the workspace path followed by scripts.
				if (script.WorkingDirectory.IsNotNullOrEmpty())
				{
					// Does this appear to be a full path?
					if (Path.IsPathRooted(script.WorkingDirectory))
						 workingDirectory = script.WorkingDirectory;
					else
						 workingDirectory = Path.Combine(workingDirectory, script.WorkingDirectory);
				}

				// A security context exists only when TryExecute created one for this job.
				var securityContext = job.SecurityContextId == null
					? null
					: scope.ServiceProvider.GetRequiredService<IIntegratedAuthCache>()
						.Get(job.SecurityContextId.Value);

				// An unset Debug or Verbose preference uses the enum's default value, and
				// Information falls back to the script's setting. Warning, Error and Progress
				// default to Continue. Roles are split on commas.
				var request = new ExecuteScriptRequest
				{
					 Environment = environment,
					 ParentId = job.Id,
					 ApiUrl = apiUrl,
					 DebugAction = job.DebugPreference ?? default,
					 VerboseAction = job.VerbosePreference ?? default,
					 InfoAction = job.InformationPreference ?? script.InformationAction,
					 WarningAction = job.WarningPreference ?? ActionPreference.Continue,
					 ErrorAction = job.ErrorPreference ?? ActionPreference.Continue,
					 ProgressAction = job.ProgressPreference ?? ActionPreference.Continue,
					 ComputerName = computerName,
					 Verbose = script.Verbose,
					 Debug = script.Debug,
					 DiscardPipeline = script.DiscardPipeline,
					 WorkingDirectory = workingDirectory,
					 Module = script.Module,
					 Command = script.Command,
					 Roles = job.Roles?.Split(","),
					 SecurityContext = securityContext
				};

				// Load a fresh job so we can push variables
				var refreshedJob = _database.Jobs.Get(job.Id);
				// The refreshed job carries the effective parameters and the full identity before
				// it is serialized to depth 2 as $UAJob.
				refreshedJob.Parameters = parameters;

				if (job.Identity != null)
				{
					 refreshedJob.Identity = _database.Identities.Get(job.Identity.Id);
				}

				// These are our primary execution variables
				request.Variables.Add(new Variable { Name = "UAScript", Value = PSSerializer.Serialize(script, 2) });
				request.Variables.Add(new Variable { Name = "UAJob", Value = PSSerializer.Serialize(refreshedJob, 2) });

				var apiUrlService = scope.ServiceProvider.GetRequiredService<IApiUrlService>();

				// The API URL is exposed under two variable names, each serialized the same way.
				request.Variables.Add(new Variable
				{
					 Name = "PSU_INTEGRATED_API_URL", Value = PSSerializer.Serialize(apiUrlService.GetApiUrl())
				});

				request.Variables.Add(new Variable
				{
					 Name = "PSUURL", Value = PSSerializer.Serialize(apiUrlService.GetApiUrl())
				});

				if (schedule != null)
				{
					 request.Variables.Add(new Variable
					 {
						  Name = "UASchedule",
						  Value = PSSerializer.Serialize(schedule, 2)
					 });
				}

				if (job.AppToken?.Token != null)
				{
					 request.AppToken = job.AppToken.Token;
				}

				// Tokens are added as plain environment variables, and only when the job has them.
				if (job.AccessToken != null)
				{
					 request.Environment.Variables.Add(new Variable
					 {
						  Name = "AccessToken",
						  Value = job.AccessToken
					 });
				}

				if (job.RefreshToken != null)
				{
					 request.Environment.Variables.Add(new Variable
					 {
						  Name = "RefreshToken",
						  Value = job.RefreshToken
					 });
				}

				if (job.IdToken != null)
				{
					 request.Environment.Variables.Add(new Variable
					 {
						  Name = "IdToken",
						  Value = job.IdToken
					 });
				}

				request.Environment.Variables.Add(new Variable
				{
					 Name = "UAScriptId",
					 Value = script.Id.ToString()
				});

				request.Environment.Variables.Add(new Variable
				{
					Name = "UAJobId",
					Value = job.Id.ToString()
				});

				if (schedule != null)
				{
					request.Environment.Variables.Add(new Variable
					{
						Name = "UAScheduleId",
						Value = schedule.Id.ToString()
					});
				}
				
				// A variable parameter names a stored variable, and a value starting with "<" is
				// deserialized from CLIXML first. Only the variable's name and vault are sent, and
				// the parameter is left out when no such variable exists. A file parameter's
				// content is written to psufile.{id}.bin in the temp folder and its id is sent as
				// Type "File". Other non-null values are sent as strings.
				foreach (var parameter in parameters)
				{
					if (parameter.IsVariable)
					{
						string credentialName = parameter.Value;
						if (parameter.Value.StartsWith("<"))
						{
							credentialName = (string)PSSerializer.Deserialize(credentialName);
						}

						var variable = _database.Variables.Where(m => m.Name == credentialName).FirstOrDefault();

						if (variable != null)
						{
							request.Parameters.Add(new JobParameterRequest
							{
								Name = parameter.Name,
								Value = variable.Name,
								Type = parameter.Type,
								Vault = variable.Vault
							});
						}
					}
					else if (parameter.File != null)
					{
						var outputFile = _database.Files.Get(parameter.File.Id);
						var tempPath = Path.Combine(Path.GetTempPath(), $"psufile.{outputFile.Id}.bin");
						File.WriteAllBytes(tempPath, outputFile.Content);
						request.Parameters.Add(new JobParameterRequest
						{
							Name = parameter.Name,
							Value = parameter.File.Id.ToString(),
							Type = "File"
						});
					}
					else if (parameter.Value != null)
					{
						request.Parameters.Add(new JobParameterRequest
						{
							Name = parameter.Name,
							Value = (string) parameter.Value,
							Type = parameter.Type
						});
					}
				}

				// Start Timeout Thread
				var threadTest = new Thread(() => CheckForTimeout(job, schedule, executionService));
				threadTest.Start();

				ExecuteScriptResponse result;
				try
				{
					 result = await executionService.ExecuteScript(job, environmentResult, request, callback);
				}
				finally
				{
					 // After execution the service is disposed and the temp files of file
					 // parameters are deleted, using the same naming as when they were written.
					 executionService.Dispose();

					 foreach (var parameter in parameters
						  .Where(m => m.File != null)
						  .Select(m => m.File))
					 {
						var tempPath = Path.Combine(Path.GetTempPath(), $"psufile.{parameter.Id}.bin");
						if (File.Exists(tempPath))
						{
							File.Delete(tempPath);
						}
					 }
				}

				return result;
		  }
	 }
}
