/*
 * Contract for background work and automation jobs: enqueuing calls on services, recurring and
 * one-time schedules, event triggers, waiting on and cancelling jobs, logs and feedback,
 * archiving, queue lengths and per-server worker counts.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using NodaTime;
using PowerShellUniversal;
using PowerShellUniversal.Models.Workflows;

namespace UniversalAutomation
{
    public interface IJobService
    {
        /// <summary>
        /// The work is an expression tree over a service of type T, not a compiled delegate, and
        /// the call returns a string.
        /// </summary>
        string Enqueue<T>(System.Linq.Expressions.Expression<Func<T, Task>> jobExpression);

        string EnqueueLocal<T>(System.Linq.Expressions.Expression<Func<T, Task>> jobExpression);

        /// <summary>
        /// Same as the first Enqueue overload but with a TimeSpan delay before the job runs.
        /// </summary>
        string Enqueue<T>(System.Linq.Expressions.Expression<Func<T, Task>> jobExpression, TimeSpan delay);

        /// <summary>
        /// Returns a nullable DateTime for one schedule.
        /// </summary>
        DateTime? GetNextExecutionTime(Schedule schedule);

        /// <summary>
        /// Returns nothing, unlike the single-schedule overload above.
        /// </summary>
        void GetNextExecutionTime(IEnumerable<Schedule> schedules);

        void RemoveRecurringJob(string id);

        Task RemoveOrphanedRecurringSchedulesAsync(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));

        void ScheduleScriptJob(PowerShellUniversal.Script script, Schedule schedule);

        void ScheduleWorkflowJob(Workflow workflow, Schedule schedule);

        void ScheduleTestJob(Schedule schedule);

        /// <summary>
        /// metadataName defaults to "data" and skipLicenseCheck to false; every started Job is
        /// returned in an array.
        /// </summary>
        Job[] TriggerEvent(EventType eventType, object metadata = null, string metadataName = "data", bool skipLicenseCheck = false);

        void TriggerSchedule(Schedule schedule);

        string GetServerId(string computerName);

        int GetServerWorkerCount(string computerName);

        /// <summary>
        /// timeoutSeconds defaults to 30.
        /// </summary>
        Task<PowerShellUniversal.Job> WaitJobAsync(Job job, int timeoutSeconds = 30);

        /// <summary>
        /// Waits for a given JobStatus rather than for completion, with the same 30-second default
        /// timeout.
        /// </summary>
        Task<Job> WaitForJobStateAsync(Job job, JobStatus status, int timeoutSeconds = 30);

        /// <summary>
        /// Takes a script instead of a Job, with the same 30-second default.
        /// </summary>
        Task<PowerShellUniversal.Job> WaitJobAsync(PowerShellUniversal.Script script, int timeoutSeconds = 30);

        string GetJobLog(Job job);

        void SetJobFeedback(Job job, string value);

        bool IsJobRunning(string jobId);

        void StartBackgroundJobs();

        void StopBackgroundJobs();

        void StopBackgroundJobs(string computerName);

        void RemoveQueuedJobs(string jobs);

        Task<bool> CancelJobAsync(long jobId);

        /// <summary>
        /// Returns an int for a set of job ids.
        /// </summary>
        Task<int> CancelJobsAsync(IEnumerable<long> jobIds);

        Task<int> CancelAllActiveJobsAsync();

        Task ArchiveAll();

        Task ArchiveJobAsync(Job job);

        Task LoadOneTimeSchedulesAsync();

        Task SyncOneTimeSchedulesAsync();

        /// <summary>
        /// The lock comes back as an IDisposable, so callers can hold it in a using block.
        /// </summary>
        Task<System.IDisposable> AcquireOneTimeScheduleLockAsync();

        Task<Schedule> RestoreOneTimeScheduleAsync(string name);

        /// <summary>
        /// A mirrored schedule is identified by its name together with its source module.
        /// </summary>
        Task RemoveMirroredOneTimeScheduleAsync(string name, string sourceModule);

        void RemoveOneTimeSchedule(Schedule schedule);

        int GetQueueLength(string queue);

        /// <summary>
        /// Despite the name, the result is an ExecutionOptions value, not a string.
        /// </summary>
        PowerShellUniversal.Models.Automation.ExecutionOptions GetQueueName(Schedule schedule);
    }
}
