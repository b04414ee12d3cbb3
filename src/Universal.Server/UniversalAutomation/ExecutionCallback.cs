/*
 * Buffers a job's output in a concurrent queue and writes it to the database from a background
 * loop, and also serves the job's cache, progress and feedback calls. The constructor starts the
 * loop at once. Each second it takes up to 1000 queued entries and inserts them. DisposeAsync
 * cancels the loop and waits for it, and anything still queued is then inserted. WriteError and
 * Write only enqueue, while ReportProgress and RequestFeedback open their own service scope on
 * every call. Environment must be set before Write receives an Error entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UniversalAutomation.Common.Interfaces;
using System.Management.Automation.Language;
using Microsoft.Extensions.Caching.Memory;
using PowerShellUniversal;

namespace UniversalAutomation
{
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
        public ExecutionEnvironment Environment { get; set; }
        /// <summary>
        /// Write and WriteError enqueue from the caller's thread while the background loop
        /// dequeues, so a concurrent queue is used.
        /// </summary>
        public ConcurrentQueue<PowerShellUniversal.JobOutput> OutputQueue { get; } = new ConcurrentQueue<JobOutput>();

        public ExecutionCallback(long jobId, IServiceProvider serviceProvider, ILogger logger, IJobService jobService, INotificationService notificationService, IMemoryCache memoryCache)
        {
            _jobId = jobId;
            _serviceProvider = serviceProvider;
            _logger = logger;
            _jobService = jobService;
            _notificationService = notificationService;
            _memoryCache = memoryCache;

            // This source is used only to stop the flush loop, and DisposeAsync is what cancels
            // it.
            _cancellationTokenSource = new CancellationTokenSource();

            _updateTask = Task.Run(async () =>
            {
                // The scope lasts as long as the loop, so one IDatabase instance serves every
                // periodic flush and the final one.
                using var scope = _serviceProvider.CreateScope();
                var database = scope.ServiceProvider.GetRequiredService<IDatabase>();

                while (!_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    try
                    {
                        // If cancellation arrives during this wait, it throws
                        // TaskCanceledException, which is caught below, and the loop condition
                        // then ends the loop.
                        await Task.Delay(1000, _cancellationTokenSource.Token);

                        var queue = new List<PowerShellUniversal.JobOutput>();

                        // The cap limits one pass to 1000 entries. For example, 2500 queued
                        // entries are written over three passes of 1000, 1000 and 500, about three
                        // seconds apart.
                        while (queue.Count < 1000 && OutputQueue.TryDequeue(out var output))
                        {
                            queue.Add(output);
                        }

                        // This runs every pass, even when nothing was dequeued and the list is
                        // empty.
                        database.JobOutput.InsertRange(queue);
                    }
                    catch (TaskCanceledException)
                    {

                    }
                    catch (Exception ex)
                    {
                        // The error is logged and the loop goes on to its next pass.
                        _logger.LogError(ex, "Error flushing job logs");
                    }
                }

                // Writes whatever is still queued once the loop has ended.
                try
                {
                    // The final drain has no 1000-entry cap and takes everything left, including
                    // entries that arrived after the last timed pass.
                    var remaining = new List<PowerShellUniversal.JobOutput>();
                    while (OutputQueue.TryDequeue(out var remainingOutput))
                    {
                        remaining.Add(remainingOutput);
                    }

                    if (remaining.Count > 0)
                    {
                        database.JobOutput.InsertRange(remaining);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error flushing job logs");
                }
            });
        }

        /// <summary>
        /// Only one expiration kind is applied, checked in the order sliding, absolute, relative.
        /// If both SlidingExpiration "00:05:00" and AbsoluteExpiration are set, only the
        /// five-minute sliding window is used. If none is set, the entry has no expiration. A
        /// malformed string makes Parse throw to the caller.
        /// </summary>
        public void SetCacheItem(CacheItem request)
        {
            var options = new MemoryCacheEntryOptions();

            if (!string.IsNullOrEmpty(request.SlidingExpiration))
            {
                options.SlidingExpiration = TimeSpan.Parse(request.SlidingExpiration);
            }
            else if (!string.IsNullOrEmpty(request.AbsoluteExpiration))
            {
                options.AbsoluteExpiration = DateTimeOffset.Parse(request.AbsoluteExpiration);
            }
            else if (!string.IsNullOrEmpty(request.AbsoluteExpirationRelativeToNow))
            {
                options.AbsoluteExpirationRelativeToNow = TimeSpan.Parse(request.AbsoluteExpirationRelativeToNow);
            }

            _memoryCache.Set(request.Key, request.Value, options);
        }

        /// <summary>
        /// The key is taken from request.Value. If the key is missing or its value is not a string,
        /// Value is left unset on the returned item.
        /// </summary>
        public CacheItem GetCacheItem(StringRequest request)
        {
            var output = new CacheItem();

            if (_memoryCache.TryGetValue<string>(request.Value, out var value))
            {
                output.Value = value;
            }

            return output;
        }

        /// <summary>
        /// Loads the job row, overwrites its five progress fields and saves it. Any failure is
        /// logged and not thrown to the caller.
        /// </summary>
        public void ReportProgress(JobProgress request)
        {
            using var scope = _serviceProvider.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();

            try
            {
                var job = database.Jobs.Get(_jobId);

                job.StatusDescription = request.StatusDescription;
                job.CurrentOperation = request.CurrentOperation;
                job.Activity = request.Activity;
                job.PercentComplete = request.PercentComplete;
                job.SecondsRemaining = request.SecondsRemaining;

                database.Jobs.Update(job);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to report progress");
            }
        }

        /// <summary>
        /// Blocks the calling thread until the feedback row is completed or the job leaves
        /// WaitingForFeedback. The feedback text and a cancel flag are returned.
        /// </summary>
        public JobFeedbackResponse RequestFeedback(JobFeedbackRequest request)
        {
            using var scope = _serviceProvider.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();

            try
            {
                var job = database.Jobs.Get(_jobId);

                var feedback = database.JobFeedback.Insert(new JobFeedback()
                {
                    Message = request.Message,
                    Job = job,
                    Secure = request.Secure
                });

                // The status is saved before the event and notification go out.
                job.Status = JobStatus.WaitingForFeedback;
                database.Jobs.Update(job);

                _jobService.TriggerEvent(EventType.Feedback, job, "data", false);

                var notification = new Notification
                {
                    CreatedTime = DateTime.UtcNow,
                    Title = job.Id.ToString(),
                    Description = "Job waiting for feedback"
                };

                _notificationService.SendNotification(notification);

                // Both rows are reloaded every second, so a completion or status change made
                // elsewhere is seen on the next pass.
                while (!feedback.Complete && job.Status == JobStatus.WaitingForFeedback)
                {
                    Thread.Sleep(1_000);

                    feedback = database.JobFeedback.Get(feedback.Id);
                    job = database.Jobs.Get(_jobId);
                }

                var response = feedback.Data;

                // The job is put back to Running and the notification removed only if it is still
                // waiting. A status changed elsewhere, such as a stop, is left as it is.
                if (job.Status == JobStatus.WaitingForFeedback)
                {
                    job = database.Jobs.Get(_jobId);
                    job.Status = JobStatus.Running;
                    database.Jobs.Update(job);
                    database.Notifications.Delete(notification);
                }

                // For secure feedback the stored Data is cleared once it has been read into
                // response, so the answer is not kept in the database.
                if (feedback.Secure)
                {
                    feedback.Data = null;
                    database.JobFeedback.Update(feedback);
                }

                // A null answer becomes an empty string. Cancel is true whenever the final status
                // is not Running, for example when the job was moved to another status while
                // waiting.
                return new JobFeedbackResponse
                {
                    Response = response == null ? string.Empty : response,
                    Cancel = job.Status != JobStatus.Running
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to request feedback.");

                // Any exception makes the job see a cancel request, and Response is left unset.
                return new JobFeedbackResponse { Cancel = true };
            }
        }

        /// <summary>
        /// The stack trace goes into Data. The entry is only queued and is written to the database
        /// by the next flush pass.
        /// </summary>
        public void WriteError(JobError request)
        {
            var output = new JobOutput
            {
                Message = request.Message,
                Data = request.StackTrace,
                Timestamp = DateTime.UtcNow,
                Type = JobOutputType.Error,
                JobId = _jobId
            };

            OutputQueue.Enqueue(output);
        }

        public void Write(JobWriteHost request)
        {
            // These scopes wrap the Serilog calls below so each line carries the user, the
            // Automation feature and the job id.
            using var logUser = LogContext.UserScope();
            using var logComponent = LogContext.Feature("Automation");
            using var logResource = LogContext.Resource(_jobId.ToString());

            switch (request.Type)
            {
                case JobOutputType.Information:
                    Serilog.Log.Verbose("[INF] " + request.Message);
                    break;
                case JobOutputType.Warning:
                    Serilog.Log.Verbose("[WARN] " + request.Message);
                    break;
                case JobOutputType.Error:
                    Serilog.Log.Verbose("[ERR] " + request.Message);
                    // Error entries are logged but are queued only when Environment.Minimal is
                    // true. This check sits outside the try, so a null Environment throws to the
                    // caller.
                    if (!Environment.Minimal)
                    {
                        return;
                    }
                    break;
                case JobOutputType.Debug:
                    Serilog.Log.Verbose("[DBG] " + request.Message);
                    break;
                // Verbose and Output share the "[VRB] " prefix. Types not listed here are not
                // logged but still reach the queue.
                case JobOutputType.Verbose:
                case JobOutputType.Output:
                    Serilog.Log.Verbose("[VRB] " + request.Message);
                    break;
            }

            try
            {
                // An empty or null message is dropped after it has been logged.
                if (string.IsNullOrEmpty(request.Message))
                {
                    return;
                }

                var output = new PowerShellUniversal.JobOutput
                {
                    Message = request.Message,
                    Data = request.Data,
                    Timestamp = DateTime.UtcNow,
                    Type = request.Type,
                    JobId = _jobId
                };

                OutputQueue.Enqueue(output);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to write host output.");
            }
        }

        /// <summary>
        /// This member and Log throw NotSupportedException on every call.
        /// </summary>
        public ValueTask SetAgentInformation(AgentInformation agentInformation)
        {
            throw new NotSupportedException();
        }

        public ValueTask Log(AgentLogMessage logMessage)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This is the only explicit IJobAgent member that works. It completes the await at once
        /// and then enqueues through the synchronous WriteError.
        /// </summary>
        async ValueTask IJobAgent.WriteError(JobError jobError)
        {
            await Task.CompletedTask;
            this.WriteError(jobError);
        }

        /// <summary>
        /// The explicit Write, ReportProgress and RequestFeedback throw. Those operations work only
        /// when called through the class type, not through IJobAgent.
        /// </summary>
        ValueTask IJobAgent.Write(JobWriteHost writeHost)
        {
            throw new NotSupportedException();
        }

        ValueTask IJobAgent.ReportProgress(JobProgress progress)
        {
            throw new NotSupportedException();
        }

        ValueTask<JobFeedbackResponse> IJobAgent.RequestFeedback(JobFeedbackRequest request)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Cancelling and then awaiting lets the current pass finish. Entries still queued after the
        /// last pass are written in a final flush.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            // Cancelling interrupts the pending one-second delay, so the loop ends without waiting
            // out the interval.
            await _cancellationTokenSource.CancelAsync();
            // This await returns only after the final drain has run. Errors in that drain are
            // logged inside the task.
            await _updateTask;
        }
    }
}
