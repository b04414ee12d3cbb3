/*
 * Collects the output, errors, progress and feedback requests of one job, identified by _jobId,
 * and saves them to the database. Write and WriteError redact the text when the settings ask for
 * it, then hand each entry to EnqueueOutput, which applies the size guardrail and puts the entry
 * on OutputQueue. A background task started in the constructor drains that queue into the
 * JobOutput table about once a second. Progress and feedback go straight to the Job and
 * JobFeedback tables. FlushAsync, which DisposeAsync also runs, stops that task and writes what is
 * left, so trailing output is saved only once it runs.
 */
using System;
using System.Threading.Tasks;
using PowerShellUniversal;
using Serilog;
using System.Linq;
using System.Threading;
using UniversalAutomation;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using System.Collections.Concurrent;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using UniversalAutomation.Common.Interfaces;
using PowerShellUniversal.Extensibility.Persistence;
using PowerShellUniversal.Extensibility.Persistence.Extensions;

namespace PowerShellUniversal.Automation
{
    /// <summary>
    /// Serves one job: the job id is fixed at construction, and every queued entry and database
    /// update targets it.
    /// </summary>
    public class ExecutionCallback : IJobAgent, IAsyncDisposable
    {

        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger _logger;
        private readonly long _jobId;
        private readonly IJobService _jobService;
        private readonly INotificationService _notificationService;
        private readonly IMemoryCache _memoryCache;
        private readonly Task _updateTask;
        private readonly CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Shared between the writers (EnqueueOutput and the guardrail warning) and the background
        /// flush loop. It is a concurrent queue because both sides run at the same time. Null items
        /// are tolerated and skipped when draining.
        /// </summary>
        public ConcurrentQueue<JobOutput> OutputQueue { get; } = new ConcurrentQueue<JobOutput>();

        public ExecutionEnvironment Environment { get; set; }
        private readonly LargeJobOutputBehavior _largeJobOutputBehavior;
        /// <summary>
        /// Zero when no Settings row exists, which turns off all guardrail enforcement in
        /// EnqueueOutput.
        /// </summary>
        private readonly long _maxJobOutputBytes;
        /// <summary>
        /// Running total of the bytes counted against _maxJobOutputBytes. Compressed or truncated
        /// entries add their reduced size, not their original size.
        /// </summary>
        private long _jobOutputBytesWritten;
        /// <summary>
        /// 0 or 1, flipped with Interlocked so the large-output warning is sent at most once per
        /// job.
        /// </summary>
        private int _guardrailWarningSent;
        private Settings _settings;
        private bool _settingsLoaded;

        public ExecutionCallback(long jobId, IServiceProvider serviceProvider, ILogger logger, IJobService jobService, INotificationService notificationService, IMemoryCache memoryCache)
        {
            this._jobId = jobId;
            this._serviceProvider = serviceProvider;
            this._logger = logger;
            this._jobService = jobService;
            this._notificationService = notificationService;
            this._memoryCache = memoryCache;
            this._cancellationTokenSource = new CancellationTokenSource();
            // Settings are read once here, so the guardrail behavior and limit stay fixed for the
            // whole job even if the settings change later.
            var settings = serviceProvider.GetRequiredService<IDatabase>().GetTable<Settings>().FirstOrDefault();
            _largeJobOutputBehavior = settings?.LargeJobOutputBehavior ?? LargeJobOutputBehavior.Warn;
            _maxJobOutputBytes = settings == null ? 0 : JobOutputGuardrail.GetLimitBytes(settings);

            // Flush loop: waits one second, drains up to 1000 queued entries and inserts them in
            // one call. With 2500 entries pending, it takes three cycles of 1000, 1000 and 500. An
            // empty batch is still passed to InsertRangeAsync.
            _updateTask = Task.Run(async () =>
            {
                var database = _serviceProvider.GetRequiredService<IDatabase>();
                while (!_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    var batch = new List<JobOutput>();
                    try
                    {
                        // Cancellation from FlushAsync normally lands here and surfaces as
                        // TaskCanceledException. That exception is swallowed, and the loop
                        // condition then ends the task. Nothing has been dequeued at that point,
                        // so nothing is lost.
                        await Task.Delay(1000, _cancellationTokenSource.Token);
                        while (batch.Count < 1000 && OutputQueue.TryDequeue(out var settingsItem))
                        {
                            if (settingsItem != null)
                                batch.Add(settingsItem);
                        }

                        await database.GetTable<JobOutput>().InsertRangeAsync(batch);
                    }
                    catch (TaskCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error flushing job logs");
                        // The batch that failed goes back on the queue so that FlushAsync writes it.
                        foreach (var item in batch)
                            OutputQueue.Enqueue(item);
                        // After a failed insert the loop stops for good. Later output stays queued
                        // until FlushAsync drains it.
                        break;
                    }
                }
            });
        }

        /// <summary>
        /// Sets an item in the cache
        /// </summary>
        public void SetCacheItem(CacheItem request)
        {
            // A null key is silently ignored and no entry is stored.
            if (request.Key == null)
                return;

            var options = new MemoryCacheEntryOptions();

            // Only one expiration kind is applied, checked in this order: sliding, then absolute,
            // then relative-to-now. If none is given, the entry has no expiration. A malformed
            // string makes Parse throw to the caller.
            if (!string.IsNullOrEmpty(request.SlidingExpiration))
                options.SlidingExpiration = TimeSpan.Parse(request.SlidingExpiration);
            else if (!string.IsNullOrEmpty(request.AbsoluteExpiration))
                options.AbsoluteExpiration = DateTimeOffset.Parse(request.AbsoluteExpiration);
            else if (!string.IsNullOrEmpty(request.AbsoluteExpirationRelativeToNow))
                options.AbsoluteExpirationRelativeToNow = TimeSpan.Parse(request.AbsoluteExpirationRelativeToNow);

            _memoryCache.Set(request.Key, request.Value, options);
        }

        /// <summary>
        /// Gets an item from the cache
        /// </summary>
        public CacheItem GetCacheItem(StringRequest request)
        {
            var result = new CacheItem();

            // The lookup asks for a string. If the key is missing, the returned CacheItem has
            // Value left unset rather than being null.
            if (_memoryCache.TryGetValue(request.Value, out string value))
            {
                result.Value = value;
            }

            return result;
        }

        /// <summary>
        /// Starts at DateTime.MinValue, so the first progress report is always written.
        /// </summary>
        private DateTime _lastProgress;

        /// <summary>
        /// Reports job progress
        /// </summary>
        public void ReportProgress(JobProgress request)
        {
            var database = _serviceProvider.GetRequiredService<IDatabase>();

            // We're not going to spam the DB with progress updates, only one every 2 seconds
            if ((DateTime.UtcNow - _lastProgress).TotalSeconds < 2)
                return;

            try
            {
                var job = database.GetTable<Job>().GetMinimalJobAsync(_jobId).ToResult();

                if (job == null)
                    return;

                job.StatusDescription = request.StatusDescription;
                job.CurrentOperation = request.CurrentOperation;
                job.Activity = request.Activity;
                job.PercentComplete = request.PercentComplete;
                job.SecondsRemaining = request.SecondsRemaining;

                // Only the five progress columns are updated, so concurrent changes to other Job
                // fields such as Status are not overwritten.
                database.GetTable<Job>().Update(job, nameof(job.StatusDescription), nameof(job.CurrentOperation), nameof(job.Activity), nameof(job.PercentComplete), nameof(job.SecondsRemaining));

                _lastProgress = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to report progress");
            }
        }

        /// <summary>
        /// Request feedback from the user
        /// </summary>
        public JobFeedbackResponse RequestFeedback(JobFeedbackRequest request)
        {
            var database = _serviceProvider.GetRequiredService<IDatabase>();

            try
            {
                var job = database.GetTable<Job>().GetMinimalJobAsync(_jobId).ToResult();

                if (job == null)
                    return new JobFeedbackResponse { Cancel = true };

                var feedback = database.GetTable<JobFeedback>().Insert(new JobFeedback()
                {
                    Message = request.Message,
                    Job = job,
                    Secure = request.Secure
                });

                // The WaitingOnFeedback status is also the loop's exit signal below. If anything
                // else changes the status, the wait ends without an answer.
                job.Status = JobStatus.WaitingOnFeedback;
                database.GetTable<Job>().Update(job, x => x.Status);

                _jobService.TriggerEvent(EventType.JobFeedbackRequested, job, "data", false);

                var notification = new Notification()
                {
                    CreatedTime = DateTime.UtcNow,
                    Title = job.Id.ToString(),
                    Description = "Job waiting for feedback"
                };

                _notificationService.SendNotification(notification);

                // Blocks the calling thread and polls once a second. It re-reads both the feedback
                // row and the job until the feedback is marked Complete or the job leaves
                // WaitingOnFeedback.
                while (!feedback.Complete && job.Status == JobStatus.WaitingOnFeedback)
                {
                    Thread.Sleep(1000);
                    feedback = database.GetTable<JobFeedback>().Get(feedback.Id);
                    job = database.GetTable<Job>().GetMinimalJobAsync(_jobId).ToResult();
                }

                var response = feedback.Data;

                // Still waiting here means the feedback was completed, so the job goes back to
                // Running and the notification is removed. It is re-read first so the update uses
                // the current row.
                if (job.Status == JobStatus.WaitingOnFeedback)
                {
                    job = database.GetTable<Job>().GetMinimalJobAsync(_jobId).ToResult();
                    job.Status = JobStatus.Running;
                    database.GetTable<Job>().Update(job, x => x.Status);
                    database.GetTable<Notification>().Delete(notification);
                }

                // Secure answers are wiped from the stored row once they have been read into
                // response, so they are returned to the script but not kept.
                if (feedback.Secure)
                {
                    feedback.Data = null;
                    database.GetTable<JobFeedback>().Update(feedback);
                }

                // Cancel is true whenever the job did not end up Running, for example when its
                // status changed while waiting. A null answer becomes an empty string.
                return new JobFeedbackResponse()
                {
                    Response = response ?? string.Empty,
                    Cancel = job.Status != JobStatus.Running
                };
            }
            catch (Exception ex)
            {
                // Any failure, including a missing job, asks the script to cancel rather than
                // continue without an answer.
                _logger.LogError(ex, "Failed to request feedback.");
                return new JobFeedbackResponse()
                {
                    Cancel = true
                };
            }
        }


        /// <summary>
        /// The async agent-information and log members of IJobAgent are not supported by this
        /// callback and always throw.
        /// </summary>
        public ValueTask SetAgentInformationAsync(AgentInformation agentInformation)
        {
            throw new NotSupportedException();
        }

        public ValueTask LogAsync(AgentLogMessage logMessage)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Runs synchronously; the awaited completed task adds no real asynchrony.
        /// </summary>
        public async ValueTask WriteErrorAsync(JobError jobError)
        {
            await Task.CompletedTask;
            WriteError(jobError);
        }

        public ValueTask WriteAsync(JobWriteHost writeHost)
        {
            Write(writeHost);
            return ValueTask.CompletedTask;
        }

        public ValueTask ReportProgressAsync(JobProgress progress)
        {
            ReportProgress(progress);
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Wraps the blocking RequestFeedback, so the caller is held until feedback resolves.
        /// </summary>
        public ValueTask<JobFeedbackResponse> RequestFeedbackAsync(JobFeedbackRequest request)
        {
            return new ValueTask<JobFeedbackResponse>(RequestFeedback(request));
        }

        /// <summary>
        /// Error records go straight to the guardrail without the empty-message check that Write
        /// applies. The stack trace is stored in Data.
        /// </summary>
        public void WriteError(JobError request)
        {
            var settings = GetSettingsSafe();
            var message = request.Message;
            var stackTrace = request.StackTrace;

            // Redaction happens before anything is stored, so raw values never reach the queue
            // when it is enabled.
            if (settings?.RedactSensitiveJobOutput == true)
            {
                message = SensitiveDataRedactor.Redact(message, settings.SensitiveJobOutputKeys);
                stackTrace = SensitiveDataRedactor.Redact(stackTrace, settings.SensitiveJobOutputKeys);
            }

            var jobOutput = new JobOutput()
            {
                Message = message,
                Data = stackTrace,
                Timestamp = DateTime.UtcNow,
                Type = JobOutputType.Error,
                JobId = _jobId
            };
            EnqueueOutput(jobOutput);
        }

        public void Write(JobWriteHost request)
        {
            // These Serilog log-context scopes tag the verbose echo lines below with the
            // automation feature and the job id.
            using (LogContext.UserScope())
            using (LogContext.Feature("Automation"))
            using (LogContext.Resource(_jobId.ToString()))
            {
                var settings = GetSettingsSafe();
                var message = request.Message;
                var data = request.Data;

                // Redacting before the switch means the Serilog echo also carries redacted text.
                if (settings?.RedactSensitiveJobOutput == true)
                {
                    message = SensitiveDataRedactor.Redact(message, settings.SensitiveJobOutputKeys);
                    data = SensitiveDataRedactor.Redact(data, settings.SensitiveJobOutputKeys);
                }

                switch (request.Type)
                {
                    case JobOutputType.Information:
                        Serilog.Log.Verbose("[INF] " + message);
                        break;
                    case JobOutputType.Warning:
                        Serilog.Log.Verbose("[WARN] " + message);
                        break;
                    case JobOutputType.Error:
                        {
                            Serilog.Log.Verbose("[ERR] " + message);
                            // Error-type host writes are only echoed to Serilog, not stored,
                            // unless Environment is set with Minimal true. Returning here still
                            // disposes the log-context scopes.
                            if (Environment?.Minimal != true)
                                return;
                            break;
                        }
                    case JobOutputType.Debug:
                        Serilog.Log.Verbose("[DBG] " + message);
                        break;
                    case JobOutputType.Progress:
                    case JobOutputType.Verbose:
                        Serilog.Log.Verbose("[VRB] " + message);
                        break;
                }

                try
                {
                    // Empty or null messages are logged above but never stored, even if Data has
                    // content.
                    if (string.IsNullOrEmpty(message))
                        return;

                    var jobOutput = new JobOutput()
                    {
                        Message = message,
                        Data = data,
                        Timestamp = DateTime.UtcNow,
                        Type = request.Type,
                        JobId = _jobId
                    };

                    EnqueueOutput(jobOutput);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to write host output.");
                }
            }
        }

        private Settings GetSettingsSafe()
        {
            // The lookup is done at most once. A failed load still sets _settingsLoaded, so a null
            // result stays cached and redaction stays off for the rest of the job.
            if (_settingsLoaded)
                return _settings;

            try
            {
                // Uses its own scope instead of the root provider, and disposes it once the
                // settings row has been read.
                using var scope = _serviceProvider.CreateScope();
                var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
                _settings = database.GetTable<Settings>().FirstOrDefault();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load settings for job output redaction.");
            }
            finally
            {
                _settingsLoaded = true;
            }

            return _settings;
        }

        private void EnqueueOutput(JobOutput jobOutput)
        {
            var outputBytes = JobOutputGuardrail.GetOutputBytes(jobOutput);

            // A limit of zero or less, or the Warn behavior, queues every entry in full. Only the
            // running byte total is kept in that case.
            if (_maxJobOutputBytes <= 0 || _largeJobOutputBehavior == LargeJobOutputBehavior.Warn)
            {
                _jobOutputBytesWritten += outputBytes;
                OutputQueue.Enqueue(jobOutput);
                return;
            }

            var nextOutputBytes = _jobOutputBytesWritten + outputBytes;

            // Entries that fit within the limit are queued unchanged under any behavior. For
            // example, with a 1000-byte limit and 700 bytes written, a 300-byte entry brings the
            // total to exactly 1000 and still passes.
            if (nextOutputBytes <= _maxJobOutputBytes)
            {
                _jobOutputBytesWritten = nextOutputBytes;
                OutputQueue.Enqueue(jobOutput);
                return;
            }

            if (_largeJobOutputBehavior == LargeJobOutputBehavior.Warn)
            {
                SendOutputGuardrailWarningOnce("Job output exceeded the configured size limit.");
                _jobOutputBytesWritten = nextOutputBytes;
                OutputQueue.Enqueue(jobOutput);
                return;
            }

            // With Compress, every entry past the limit is gzip-compressed and still queued. Its
            // compressed size is added to the total, and such entries are never dropped.
            if (_largeJobOutputBehavior == LargeJobOutputBehavior.Compress)
            {
                var compressed = Compress(jobOutput, outputBytes);
                SendOutputGuardrailWarningOnce("Job output was compressed after reaching the configured size limit.");
                _jobOutputBytesWritten += JobOutputGuardrail.GetOutputBytes(compressed);
                OutputQueue.Enqueue(compressed);
                return;
            }

            // Any other behavior truncates. Example: limit 1000, 900 written, a 300-byte entry
            // arrives, so the remaining budget is 100 bytes. The subtraction is clamped at 0 so an
            // overshoot from earlier entries cannot go negative.
            var remainingBytes = (int)Math.Max(0, _maxJobOutputBytes - _jobOutputBytesWritten);

            // Once the budget is used up, every later entry is dropped entirely.
            if (remainingBytes == 0)
            {
                SendOutputGuardrailWarningOnce("Job output was truncated after reaching the configured size limit.");
                return;
            }

            var truncated = JobOutputGuardrail.Truncate(jobOutput, remainingBytes);

            // A null result from Truncate drops the entry, but the warning is still raised.
            if (truncated == null)
            {
                SendOutputGuardrailWarningOnce("Job output was truncated after reaching the configured size limit.");
                return;
            }

            SendOutputGuardrailWarningOnce("Job output was truncated after reaching the configured size limit.");
            _jobOutputBytesWritten += JobOutputGuardrail.GetOutputBytes(truncated);
            OutputQueue.Enqueue(truncated);
        }

        private static JobOutput Compress(JobOutput jobOutput, int outputBytes)
        {
            // Both Message and Data are packed into one labeled payload, so the compressed entry
            // keeps everything in its Data field.
            var payload = $"Message:{System.Environment.NewLine}{jobOutput.Message}{System.Environment.NewLine}{System.Environment.NewLine}Data:{System.Environment.NewLine}{jobOutput.Data}";
            var compressed = JobOutputGuardrail.CompressToBase64(payload);

            return new JobOutput()
            {
                Message = $"Compressed job output chunk. Original bytes: {outputBytes}.",
                Data = "[PSU-COMPRESSED-GZIP-BASE64]" + compressed,
                Timestamp = jobOutput.Timestamp,
                Type = jobOutput.Type,
                JobId = jobOutput.JobId
            };
        }

        private void SendOutputGuardrailWarningOnce(string description)
        {
            // Only the first caller that swaps 0 to 1 continues, so the warning entry and
            // notification appear once even when called from several places.
            if (Interlocked.CompareExchange(ref _guardrailWarningSent, 1, 0) != 0)
                return;

            var jobOutput = new JobOutput()
            {
                Message = description,
                Data = $"Behavior: {_largeJobOutputBehavior}. Limit: {_maxJobOutputBytes / 1024} KB.",
                Timestamp = DateTime.UtcNow,
                Type = JobOutputType.Warning,
                JobId = _jobId
            };

            // The warning entry is queued directly rather than through EnqueueOutput, so it does
            // not count against the limit and cannot be truncated.
            OutputQueue.Enqueue(jobOutput);

            try
            {
                _notificationService.SendNotification(
                    $"Large output in job {_jobId}",
                    NotificationLevel.Warning,
                    $"{description} Behavior: {_largeJobOutputBehavior}. Limit: {_maxJobOutputBytes / 1024} KB.",
                    null).ToResult();
            }
            catch (Exception ex)
            {
                // A failed notification is only logged. The warning entry has already been queued
                // either way.
                _logger.LogWarning(ex, "Failed to send large job output warning notification for job {JobId}.", _jobId);
            }
        }

        /// <summary>
        /// The synchronous agent-information and log members are unsupported as well.
        /// </summary>
        public void SetAgentInformation(AgentInformation agentInformation)
        {
            throw new NotSupportedException();
        }

        public void Log(AgentLogMessage logMessage)
        {
            throw new NotSupportedException();
        }

        public async Task FlushAsync()
        {
            // Cancelling and then awaiting the task ensures the loop has stopped before draining
            // begins, so no entry is inserted twice or missed between the two writers.
            await _cancellationTokenSource.CancelAsync();
            await _updateTask;

            var remaining = new List<JobOutput>();
            // This also picks up a batch the loop put back after a failed insert.
            while (OutputQueue.TryDequeue(out var item))
            {
                if (item != null)
                    remaining.Add(item);
            }

            if (remaining.Count == 0)
                return;

            // Uses a fresh scope because the callback may be flushed after the job's other
            // services are done. Repeated calls are harmless: the task is already finished and an
            // empty queue returns early.
            using var scope = _serviceProvider.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            await database.GetTable<JobOutput>().InsertRangeAsync(remaining);
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                // A failed flush is logged and not rethrown, so disposing never throws; any
                // unwritten entries are lost.
                await FlushAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error flushing remaining job logs on dispose");
            }
        }
    }
}
