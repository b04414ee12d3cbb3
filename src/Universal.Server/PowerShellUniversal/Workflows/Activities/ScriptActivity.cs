/*
 * Runs one stored script as a workflow step. It evaluates inputs, turns synthetic script-parameter
 * inputs into job parameters, starts the job and waits for it to finish. Each run records its job
 * id in the workflow execution properties, and a later run reads that id to pass the earlier job's
 * first pipeline record into a PSUItem parameter, so step order decides what PSUItem receives.
 * When the job ends, a failed status can fault the step, and pipeline output is stored for
 * following activities before completion.
 */
using Elsa.Extensions;
using Elsa.Workflows;
using Elsa.Workflows.Models;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System;
using UniversalAutomation;
using System.Threading.Tasks;
using System.Text.Json;

namespace PowerShellUniversal.Workflows.Activities
{
    /// <summary>
    /// ScriptFullPath is a plain property rather than an input, so it must be set on the instance
    /// before execution.
    /// </summary>
    public class ScriptActivity : Activity
    {
        /// <summary>
        /// Workflow-wide key for the id of the most recent script job; written after each job
        /// finishes and read by the next script activity to supply PSUItem.
        /// </summary>
        const string LastChildJobIdKey = "PSU.LastChildJobId";

        /// <summary>
        /// Final statuses that fault the step when FailOnScriptError is true; any other status lets
        /// the step continue.
        /// </summary>
        private static readonly JobStatus[] FailedStatuses = new[]
        {
            JobStatus.Failed,
            JobStatus.Error,
            JobStatus.TimedOut,
        };

        /// <summary>
        /// Copies only inputs the descriptor marks synthetic that also have a slot in
        /// SyntheticProperties, so fixed inputs such as FailOnScriptError are never sent as script
        /// parameters. Values are PowerShell-serialized, and Type is the value's CLR full name or
        /// null for a null value.
        /// </summary>
        private void SetScriptInputs(JobContext jobContext, ActivityExecutionContext context)
        {
            // Matching is case-insensitive, and an activity without a descriptor gets an empty
            // set, so no inputs are copied.
            var inputDescriptors = context.ActivityDescriptor?.Inputs
                .Where(d => d.IsSynthetic && SyntheticProperties.ContainsKey(d.Name))
                .Select(d => d.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var input in context.GetInputs())
            {
                if (inputDescriptors.Contains(input.Key))
                {
                    jobContext.JobParameters?.Add(new()
                    {
                        Name = ScriptParameterInputNames.ToParameterName(input.Key),
                        Type = input.Value?.GetType().FullName,
                        Value = PSSerializer.Serialize(input.Value)
                    });
                }
            }
        }

        protected override async ValueTask ExecuteAsync(ActivityExecutionContext context)
        {
            // Input expressions are evaluated first so that GetInputs in SetScriptInputs and
            // context.Get below see their values.
            await context.EvaluateInputPropertiesAsync();

            var script = ScriptFullPath;
            var failOnScriptError = context.Get(FailOnScriptError);

            var jobContext = new JobContext
            {
                ScriptFullPath = script,
                ParentJobId = context.GetWorkflowInput<long>("ParentJobId"),
                Resource = WorkflowActivityJobResource.Create(context.Activity.Id),
            };

            SetScriptInputs(jobContext, context);

            var jobDataService = context.GetRequiredService<IJobDataService>();

            // A missing, non-long or zero value means no earlier script job in this run, so
            // PSUItem is not set.
            if (context.WorkflowExecutionContext.Properties.TryGetValue(LastChildJobIdKey, out var lastChildJobIdObj)
                && lastChildJobIdObj is long lastChildJobId
                && lastChildJobId != 0)
            {
                var database = context.GetRequiredService<IDatabase>();

                var scriptModel = database.Scripts.FirstOrDefault(m => m.FullPath == script);
                // The previous output is fetched only when the script declares a PSUItem
                // parameter, compared case-insensitively.
                if (scriptModel?.ScriptParameters?.Any(p => string.Equals(p.Name, "PSUItem", StringComparison.OrdinalIgnoreCase)) == true)
                {
                    var pipelineOutput = await jobDataService.GetJobPipelineOutput(new(lastChildJobId));
                    // Only the first record is used, and its Data string is passed unchanged
                    // rather than through PSSerializer.
                    var psuItem = pipelineOutput.FirstOrDefault()?.Data;
                    if (psuItem != null)
                    {
                        jobContext.JobParameters ??= new();
                        jobContext.JobParameters.Add(new()
                        {
                            Name = "PSUItem",
                            Type = "System.Object[]",
                            Value = psuItem,
                        });
                    }
                }
            }

            var jobInvoker = context.GetRequiredService<IJobInvokerService>();
            var database2 = context.GetRequiredService<IDatabase>();
            var response = await jobInvoker.InvokeScript(jobContext);

            var scriptJob = await database2.GetTable<Job>().GetMinimalJobAsync(response.JobId) ?? throw new InvalidOperationException($"Job with ID {response.JobId} not found.");
            var job = await WorkflowJobWaiter.WaitForCompletionAsync(context.GetRequiredService<IJobService>(), scriptJob, $"Job with ID {response.JobId}");

            // Stored before the failure check, so the id is recorded even when that check throws.
            context.WorkflowExecutionContext.Properties[LastChildJobIdKey] = response.JobId;
            context.SetProperty("ChildJobId", response.JobId.ToString());

            if (failOnScriptError && FailedStatuses.Contains(job.Status))
            {
                throw new InvalidOperationException($"Script '{script}' (job {response.JobId}) ended with status '{job.Status}'.");
            }

            var pipelineOutput2 = (await jobDataService.GetJobPipelineOutput(new(job.Id))).ToList();
            // Example: one record with non-blank Data is stored as output; two records or one
            // blank record skip StoreOutput, while StorePreviousActivity below still gets the full
            // list.
            if (DeconstructHashtableOutput && pipelineOutput2?.Count == 1)
            {
                var output = pipelineOutput2[0];
                if (!string.IsNullOrWhiteSpace(output?.Data))
                {
                    context.StoreOutput(pipelineOutput2);
                }
            }
            
            context.StorePreviousActivity(job, pipelineOutput2);

            await context.CompleteActivityAsync();
        }
        public string ScriptFullPath { get; set; } = string.Empty;
        public Dictionary<string, Input<object>> ScriptInputs { get; set; } = [];
        public bool DeconstructHashtableOutput { get; set; } = true;
        /// <summary>
        /// Defaults to true, so failed, error and timed-out jobs fault the step unless the input is
        /// switched off.
        /// </summary>
        public Input<bool> FailOnScriptError { get; set; } = new Input<bool>(true, null);
    }
}
