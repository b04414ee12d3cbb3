/*
 * Replaces the standard parallel container so that, when every child is a script or AI prompt
 * step, each child runs as its own job instead of as a scheduled child activity. All jobs are
 * started first and then awaited together. The container fails if any job whose fail-on-error flag
 * is set ended in Error or Canceled. Any other kind of child makes the whole container fall back
 * to the base parallel scheduling, and an empty container completes at once. The provider
 * registers this class under the Elsa.Parallel type name, so workflows using that name are built
 * with it.
 */
using System.Collections.Concurrent;
using Elsa.Extensions;
using Elsa.Workflows;
using Elsa.Workflows.Activities;
using Elsa.Workflows.Models;
using PowerShellUniversal.Extensibility.Persistence;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using PowerShellUniversal.Services;
using UniversalAutomation;

namespace PowerShellUniversal.Workflows.Activities;

public class ParallelActivity : Elsa.Workflows.Activities.Parallel
{
    /// <summary>
    /// Final job statuses counted as failure for a child whose FailOnError is true; any other
    /// status lets the container complete.
    /// </summary>
    private static readonly JobStatus[] FailedStatuses = new[]
    {
        JobStatus.Error,
        JobStatus.Canceled
    };

    protected override async ValueTask ScheduleChildrenAsync(ActivityExecutionContext context)
    {
        if (Activities.Count == 0)
        {
            await context.CompleteActivityAsync();
            return;
        }

        // Only script and AI prompt children run as jobs; any other child
        // leaves scheduling to the base Parallel activity.
        if (Activities.Any(activity => activity is not ScriptActivity and not AiPromptActivity))
        {
            await base.ScheduleChildrenAsync(context);
            return;
        }

        // Starts all child jobs concurrently. Task.WhenAll finishes only when every start has
        // finished, and a failed start faults the whole call.
        var childJobs = await Task.WhenAll(Activities.Select(activity => StartChildJobAsync(context, activity)).ToArray())
            .ConfigureAwait(false);
        // Replaces each record's Job with the finished job so that Status is final. No failure is
        // raised until every job has finished, and the first failing child in Activities order is
        // reported. For example, if child A is Completed and child B is in Error with FailOnError
        // set, the exception names B's job id.
        var failedJob = (await Task.WhenAll(
            childJobs.Select(async child => child with
            {
                Job = await child.WaitForCompletionAsync().ConfigureAwait(false)
            })).ConfigureAwait(false)).FirstOrDefault(job =>
            job.FailOnError
            && FailedStatuses.Contains(job.Job.Status));

        if (failedJob != null)
            throw new InvalidOperationException(
                $"Parallel activity child job {failedJob.Job.Id} ended with status '{failedJob.Job.Status}'.");

        await context.CompleteActivityAsync();
    }

    /// <summary>
    /// The default arm is not reached from ScheduleChildrenAsync, which sends mixed child types to
    /// the base class before calling this.
    /// </summary>
    private static async Task<ParallelChildJob> StartChildJobAsync(ActivityExecutionContext context,
        Elsa.Workflows.IActivity activity)
    {
        return activity switch
        {
            ScriptActivity scriptActivity => await StartScriptJobAsync(context, scriptActivity).ConfigureAwait(false),
            AiPromptActivity aiPromptActivity => await StartAiPromptJobAsync(context, aiPromptActivity)
                .ConfigureAwait(false),
            _ => throw new InvalidOperationException("Unsupported parallel child activity '" + activity.Type + "'.")
        };
    }

    /// <summary>
    /// Each script input is evaluated in this container's context and sent PowerShell-serialized.
    /// Its Type is the runtime type name, or null when the value is null.
    /// </summary>
    private static async Task<ParallelChildJob> StartScriptJobAsync(ActivityExecutionContext context,
        ScriptActivity activity)
    {
        var jobContext = new JobContext
        {
            ScriptFullPath = activity.ScriptFullPath,
            ParentJobId = context.GetWorkflowInput<long>("ParentJobId"),
            Resource = WorkflowActivityJobResource.Create(activity.Id),
        };

        foreach (var scriptInput in activity.ScriptInputs)
        {
            var scriptInputValue = context.Get(scriptInput.Value);

            // The parameter list is created only if it is not already set.
            jobContext.JobParameters ??= new List<JobParameter>();
            jobContext.JobParameters.Add(new JobParameter
            {
                Name = scriptInput.Key,
                Type = scriptInputValue?.GetType().FullName,
                Value = System.Management.Automation.PSSerializer.Serialize(scriptInputValue)
            });
        }

        var jobInvokerService = context.GetRequiredService<IJobInvokerService>();
        var db = context.GetRequiredService<IDatabase>();
        var jobResult = await jobInvokerService.InvokeScript(jobContext).ConfigureAwait(false);

        var job = await db.GetTable<global::PowerShellUniversal.Job>()
                             .GetMinimalJobAsync(jobResult.JobId)
                             .ConfigureAwait(false)
                         ?? throw new InvalidOperationException($"Job with ID {jobResult.JobId} not found.");
        var jobService = context.GetRequiredService<global::UniversalAutomation.IJobService>();

        // The wait is wrapped in a closure, so every job starts before any is awaited. The child's
        // FailOnScriptError input decides whether its failure fails the container.
        return new ParallelChildJob(job, context.Get(activity.FailOnScriptError),
            async () => await WorkflowJobWaiter.WaitForCompletionAsync(
                              jobService, job, $"Job with ID {jobResult.JobId}").ConfigureAwait(false));
    }

    /// <summary>
    /// Builds the same prompt job as AiPromptActivity, but passes Agent as given without turning
    /// blank into null. It adds no PSUItem and does not update the last child job id.
    /// </summary>
    private static async Task<ParallelChildJob> StartAiPromptJobAsync(ActivityExecutionContext context,
        AiPromptActivity activity)
    {
        var jobContext = new JobContext
        {
            Environment = context.Get(activity.Agent),
            ParentJobId = context.GetWorkflowInput<long>("ParentJobId"),
            Resource = WorkflowActivityJobResource.Create(activity.Id),
            JobParameters =
            [
                new JobParameter
                {
                    Name = "Prompt",
                    Type = typeof(string).FullName,
                    StringValue = context.Get(activity.Prompt)
                }
            ]
        };

        var jobInvokerService = context.GetRequiredService<IJobInvokerService>();
        var db = context.GetRequiredService<IDatabase>();
        var jobResult = await jobInvokerService.InvokeAiPrompt(jobContext).ConfigureAwait(false);

        var job = await db.GetTable<global::PowerShellUniversal.Job>()
                             .GetMinimalJobAsync(jobResult.JobId)
                             .ConfigureAwait(false)
                         ?? throw new InvalidOperationException($"AI Prompt job {jobResult.JobId} not found.");
        var jobService = context.GetRequiredService<global::UniversalAutomation.IJobService>();

        // AI prompt children always fail the container when they end in Error or Canceled.
        return new ParallelChildJob(job, FailOnError: true,
            async () => await WorkflowJobWaiter.WaitForCompletionAsync(
                              jobService, job, $"AI Prompt job {jobResult.JobId}").ConfigureAwait(false));
    }

    /// <summary>
    /// Pairs a started job with its fail-on-error flag and a function that waits for that job and
    /// returns its final state.
    /// </summary>
    private sealed record ParallelChildJob(
        global::PowerShellUniversal.Job Job,
        bool FailOnError,
        Func<Task<global::PowerShellUniversal.Job>> WaitForCompletionAsync);
}

/// <summary>
/// Supplies one descriptor that maps the Elsa.Parallel type name to ParallelActivity. IsBrowsable
/// is false and IsContainer is true.
/// </summary>
public class ParallelActivityProvider(IActivityFactory activityFactory) : Elsa.Workflows.IActivityProvider
{
    public ValueTask<IEnumerable<ActivityDescriptor>> GetDescriptorsAsync(CancellationToken cancellationToken = new())
    {
        return new ValueTask<IEnumerable<ActivityDescriptor>>(new[]
        {
            new ActivityDescriptor
            {
                TypeName = "Elsa.Parallel",
                Namespace = "Elsa",
                Version = 1,
                Name = "Parallel",
                DisplayName = "Parallel",
                Description = "Execute a set of activities in parallel.",
                Category = "Workflows",
                Kind = ActivityKind.Action,
                IsContainer = true,
                IsBrowsable = false,
                CustomProperties =
                {
                    ["Type"] = typeof(ParallelActivity)
                },
                Constructor = context => new ActivityConstructionResult((ParallelActivity)activityFactory.Create(typeof(ParallelActivity), context))
            }
        });
    }
}
