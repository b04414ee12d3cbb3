/*
 * Assembles the full admin view of one job for a gRPC caller. It starts from the stored job and
 * its script, then adds permission-derived flags, parameters, ordered error output and any pending
 * feedback prompt. Optional sections (queue history, parsed pipeline output, workflow
 * visualization) are filled only when the request asks for them. Trigger and AI agent details are
 * added depending on how the job ran. Cancellation is checked before any work and again just
 * before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Models.Automation;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Workflows;
using Universal.Server.Services.Automation;
using TriggerModel = PowerShellUniversal.Trigger;
using AiAgent = PowerShellUniversal.Models.Intelligence.AiAgent;
using JobService = Daldevel.PowerShellUniversal.Admin.V1.JobService;

namespace Universal.Server.Services.Admin
{
    sealed partial class AdminJobGrpcService : JobService.JobServiceBase
    {
        public override async Task<JobDetails> GetJobDetails(GetJobDetailsRequest request, ServerCallContext context)
        {
            context.CancellationToken.ThrowIfCancellationRequested();

            var job = await FindJobAsync(request.Id);

            // The script may be null; the parameter loop below then falls back to the types stored
            // with the job.
            var script = Database.Scripts.GetScript(job.ScriptFullPath);

            var response = new JobDetails
            {
                Job = Map(job),
                ProcessId = job.ProcessId,
                RunspaceId = job.RunspaceId,
                MemoryBytes = job.MemoryBytes
            };

            // Only the length of the returned array is used, as the child count.
            var children = await GetReadableChildrenAsync(job.Id, context);
            response.ChildJobCount = children.Length;
            response.CanRerun = await CanRerunAsync(job, context);
            // The terminal permission is checked first, and && skips the job checks if it fails.
            // After that, either the global update permission or the per-job one (job 42 gives
            // "automation.jobs.42/update") is enough.
            response.CanDebug = await HasPermissionAsync(context, "automation.terminals/execute")
                && (await HasPermissionAsync(context, "automation.jobs/update") || await HasPermissionAsync(context, $"automation.jobs.{job.Id}/update"));
            // Progress is reported only for a running job with a non-null Activity. In every other
            // case the field is null.
            response.Progress = job.Status == JobStatus.Running && job.Activity != null
                ? new JobDetailProgress
                {
                    Activity = job.Activity,
                    CurrentOperation = job.CurrentOperation ?? string.Empty,
                    PercentComplete = job.PercentComplete,
                    SecondsRemaining = job.SecondsRemaining
                }
                : null;

            foreach (var parameter in await _data.GetJobParameter(new JobIdRequest(job.Id)))
            {
                // Names are matched case-insensitively, so a stored "ComputerName" finds a script
                // parameter declared as "computername".
                var scriptParameter = script?.ScriptParameters?.FirstOrDefault(p => string.Equals(p.Name, parameter.Name, StringComparison.OrdinalIgnoreCase));

                response.Parameters.Add(new JobDetailParameter
                {
                    Name = parameter.Name ?? string.Empty,
                    Type = scriptParameter?.Type ?? parameter.Type ?? string.Empty,
                    Value = IsSecure(parameter, scriptParameter) ? "********" : parameter.DisplayValue ?? string.Empty,
                    IsVariable = parameter.IsVariable,
                    Variable = parameter.Variable?.Name ?? string.Empty
                });
            }

            // Only output of type Error is fetched. It is then sorted by Timestamp, with Id
            // breaking ties between entries that share a timestamp.
            var errors = await Database.GetTable<JobOutput>()
                .WhereAsync(output => output.JobId == job.Id && output.Type == JobOutputType.Error);

            var orderedErrors = errors.ToEnumerable()
                .OrderBy(output => output.Timestamp)
                .ThenBy(output => output.Id)
                .ToArray();

            // Errors are numbered from 1 in sorted order, so three errors become 1, 2 and 3.
            response.Errors.Add(orderedErrors.Select((output, index) => Map(output, (ulong)index + 1)));

            if (job.Status == JobStatus.WaitingOnFeedback)
            {
                // Only the first feedback entry not yet marked complete becomes the prompt. If
                // every entry is complete, no prompt is set.
                var feedback = (await _data.GetJobFeedback(new JobIdRequest(job.Id))).Value?.FirstOrDefault(p => !p.Complete);

                if (feedback != null)
                    response.Prompt = MapPrompt(job, feedback);
            }

            if (request.IncludeQueue)
            {
                var queueEntries = await Database.GetTable<JobQueue>().WhereAsync(entry => entry.JobId == job.Id);
                var entries = queueEntries.ToEnumerable().OrderBy(p => p.TimeStamp).ThenBy(p => p.Id).ToArray();

                // An empty correlation id marks an uncorrelated queue entry. When the earliest
                // entry carries a real id, the list is replaced by every queue entry sharing that
                // id, ordered the same way.
                if (entries.Length > 0 && entries[0].CorrelationId != Guid.Empty)
                {
                    var correlation = entries[0].CorrelationId;
                    var all = await Database.GetTable<JobQueue>().WhereAsync(entry => entry.CorrelationId == correlation);
                    entries = all.ToEnumerable().OrderBy(p => p.TimeStamp).ThenBy(p => p.Id).ToArray();
                }

                response.Queue.Add(entries.Select(entry => new JobQueueEntry
                {
                    TimeStamp = AdminGrpc.Timestamp(entry.TimeStamp),
                    Script = entry.Script ?? string.Empty,
                    Schedule = entry.Schedule ?? string.Empty,
                    Computer = entry.Computer ?? string.Empty,
                    ComputerGroup = entry.ComputerGroup ?? string.Empty,
                    Description = entry.Description ?? string.Empty
                }));
            }

            if (request.IncludePipeline)
            {
                // Each output record is parsed on its own. A failure is logged and the loop moves
                // on to the next record. PipelineError keeps whichever code was written last.
                foreach (var output in await _data.GetJobPipelineOutput(new JobIdRequest(job.Id)))
                {
                    try
                    {
                        // The formatter receives the call's cancellation token. The catch filter
                        // lets OperationCanceledException propagate instead of being logged as a
                        // parse error.
                        var pipeline = Universal.Server.Services.Automation.PipelineOutputFormatter.Format(output.Data, context.CancellationToken);
                        response.Pipeline.Add(pipeline.Nodes.Select(MapPipelineNode));

                        if (pipeline.Limited)
                            response.PipelineError = "job.pipeline_output_limited";
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger.LogWarning(ex, "Failed to parse pipeline output for admin job {JobId}.", job.Id);
                        response.PipelineError = "job.pipeline_parse_error";
                    }
                }
            }

            if (job.Triggered)
            {
                var trigger = await Database.GetTable<TriggerModel>().FirstOrDefaultAsync(entry => entry.Name == job.Trigger);
                // A trigger's dashboard takes precedence over its script. If the trigger is
                // missing or names neither, the path is empty.
                response.TriggerPath = !string.IsNullOrWhiteSpace(trigger?.Dashboard)
                    ? $"admin/dashboards/{trigger.Dashboard}"
                    : !string.IsNullOrWhiteSpace(trigger?.Script)
                        ? $"admin/scripts/{trigger.Script}"
                        : string.Empty;
            }

            if (job.Type == JobType.Prompt)
            {
                // For prompt jobs, the agent is looked up by the job's Environment value.
                var agent = await Database.GetTable<AiAgent>().FirstOrDefaultAsync(entry => entry.Name == job.Environment);
                response.AgentName = agent?.Name ?? string.Empty;
                response.AgentModel = agent?.Model ?? string.Empty;
            }

            // The workflow is built only when it is requested, the job is a workflow, and a
            // visualizer service is available.
            if (request.IncludeWorkflow && job.Type == JobType.Workflow && _workflowVisualizerService != null)
            {
                response.Workflow = MapWorkflow(await _workflowVisualizerService.GetVisualizationAsync(job.ScriptFullPath ?? string.Empty, job.Id, context.CancellationToken));
            }

            // A call cancelled during the optional sections throws here instead of returning the
            // response it has built.
            context.CancellationToken.ThrowIfCancellationRequested();
            return response;
        }
    }
}
