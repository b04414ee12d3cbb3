/*
 * Runs a workflow step as an AI prompt job. It evaluates the Prompt and Agent inputs, builds a job
 * context tied to the workflow's parent job and this activity, and starts the job through the job
 * invoker. If an earlier step recorded a child job id in the shared workflow properties, that
 * job's first pipeline output is passed in as PSUItem. After waiting for the new job to finish,
 * the step records the job's id under the same key for the next step. It then stores the finished
 * job and its output as the previous activity and completes.
 */
using System.Text.Json;
using Elsa.Extensions;
using Elsa.Workflows;
using Elsa.Workflows.Models;
using PowerShellUniversal.Extensibility.Persistence;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using PowerShellUniversal.Services;
using UniversalAutomation;

namespace PowerShellUniversal.Workflows.Activities;

public class AiPromptActivity : Activity
{
    public Input<string> Prompt { get; set; } = new(string.Empty);

    public Input<string> Agent { get; set; } = new(string.Empty);


    /// <summary>
    /// Key in the workflow-wide properties; it holds the id of the most recent child job, so a
    /// later step can read that job's output.
    /// </summary>
    private const string LastChildJobIdKey = "PSU.LastChildJobId";

    protected override async ValueTask ExecuteAsync(ActivityExecutionContext context)
    {
        await context.EvaluateInputPropertiesAsync();

        var environment = context.Get(Agent);
        var prompt = context.Get(Prompt);

        // A blank or whitespace Agent is sent as a null Environment rather than as an empty name.
        var jobContext = new JobContext
        {
            Environment = string.IsNullOrWhiteSpace(environment) ? null : environment,
            ParentJobId = context.GetWorkflowInput<long>("ParentJobId"),
            Resource = WorkflowActivityJobResource.Create(context.Activity.Id),
            JobParameters =
            [
                new JobParameter
                {
                    Name = "Prompt",
                    Type = "System.String",
                    StringValue = prompt
                }
            ]
        };

        var db = context.GetRequiredService<PowerShellUniversal.IDatabase>();
        var jobDataService = context.GetRequiredService<IJobDataService>();

        // Pass the most recent child job's first pipeline output as PSUItem.
        if (context.WorkflowExecutionContext.Properties.TryGetValue(LastChildJobIdKey, out var lastChildJobIdValue)
            && lastChildJobIdValue is long lastChildJobId
            && lastChildJobId != 0)
        {
            // Only the first pipeline item is used. An empty output or an item with null Data adds
            // no PSUItem parameter.
            var childOutput = (await jobDataService.GetJobPipelineOutput(new JobIdRequest(lastChildJobId)))
                .FirstOrDefault();
            if (childOutput?.Data is not null)
            {
                jobContext.JobParameters.Add(new JobParameter
                {
                    Name = "PSUItem",
                    Type = "System.Object",
                    Value = childOutput.Data
                });
            }
        }

        var jobInvokerService = context.GetRequiredService<IJobInvokerService>();
        var jobService = context.GetRequiredService<global::UniversalAutomation.IJobService>();
        var jobResult = await jobInvokerService.InvokeAiPrompt(jobContext);
        var jobEntity = await db.GetTable<Job>()
            .GetMinimalJobAsync(jobResult.JobId);

        // The waiter needs the job row, so a job id with no matching row fails the step here.
        if (jobEntity == null)
            throw new InvalidOperationException($"AI Prompt job {jobResult.JobId} not found.");

        var completedJob = await WorkflowJobWaiter.WaitForCompletionAsync(
            jobService, jobEntity, $"AI Prompt job {jobResult.JobId}");

        // Set only after the wait returns, so the next step reads output from this finished job
        // rather than from the earlier one.
        context.WorkflowExecutionContext.Properties[LastChildJobIdKey] = jobResult.JobId;

        context.SetProperty("ChildJobId", jobResult.JobId.ToString());
        var pipelineOutput = (await jobDataService.GetJobPipelineOutput(new JobIdRequest(completedJob.Id))).ToList();
        context.StorePreviousActivity(completedJob, pipelineOutput);

        await context.CompleteActivityAsync();
    }
}
