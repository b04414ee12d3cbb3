/*
 * Job scheduling and control. It queues work as expression trees, schedules scripts, workflows and
 * tests, fires events and schedules, and waits on, cancels and archives jobs. It also starts and
 * stops background processing and reports server and queue details.
 */
using PowerShellUniversal;
using PowerShellUniversal.Models.Automation;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace UniversalAutomation
{
    public interface IJobService
    {
        /// <summary>
        /// The lambda is taken as an Expression, so the call is captured as data rather than
        /// invoked here. Each Enqueue returns a string, and one overload adds a TimeSpan delay.
        /// </summary>
        string Enqueue<T>(Expression<Func<T, Task>> jobExpression);
        string EnqueueLocal<T>(Expression<Func<T, Task>> jobExpression);
        string Enqueue<T>(Expression<Func<T, Task>> jobExpression, TimeSpan delay);
        DateTime? GetNextExecutionTime(Schedule schedule);
        /// <summary>
        /// This plural overload returns nothing, unlike the single-schedule form, which returns a
        /// nullable DateTime.
        /// </summary>
        void GetNextExecutionTime(IEnumerable<Schedule> schedules);
        void RemoveRecurringJob(string id);
        Task RemoveOrphanedRecurringSchedulesAsync(System.Threading.CancellationToken cancellationToken = default);
        void ScheduleScriptJob(Script script, Schedule schedule);
        void ScheduleWorkflowJob(PowerShellUniversal.Models.Workflows.Workflow workflow, Schedule schedule);
        void ScheduleTestJob(Schedule schedule);
        /// <summary>
        /// Returns an array of Job. metadata defaults to null, metadataName to "data", and
        /// skipLicenseCheck to false.
        /// </summary>
        Job[] TriggerEvent(EventType eventType, object metadata = null, string metadataName = "data", bool skipLicenseCheck = false);
        void TriggerSchedule(Schedule schedule);
        string GetServerId(string computerName);
        int GetServerWorkerCount(string computerName);
        /// <summary>
        /// The wait methods default to a 30-second timeout.
        /// </summary>
        Task<Job> WaitJobAsync(Job job, int timeoutSeconds = 30);
        Task<Job> WaitForJobStateAsync(Job job, JobStatus status, int timeoutSeconds = 30);
        Task<Job> WaitJobAsync(Script script, int timeoutSeconds = 30);
        string GetJobLog(Job job);
        void SetJobFeedback(Job job, string value);
        bool IsJobRunning(string jobId);
        void StartBackgroundJobs();
        void StopBackgroundJobs();
        void StopBackgroundJobs(string computerName);
        void RemoveQueuedJobs(string jobs);
        Task<bool> CancelJobAsync(long jobId);
        Task<int> CancelJobsAsync(IEnumerable<long> jobIds);
        Task<int> CancelAllActiveJobsAsync();
        Task ArchiveAll();
        Task ArchiveJobAsync(Job job);
        Task LoadOneTimeSchedulesAsync();
        void RemoveOneTimeSchedule(Schedule schedule);
        int GetQueueLength(string queue);
        ExecutionOptions GetQueueName(Schedule schedule);
    }
}
