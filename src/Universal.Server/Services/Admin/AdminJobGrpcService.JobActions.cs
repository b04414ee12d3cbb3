/*
 * Exposes job actions over the admin gRPC API: streaming a job's state, output and input prompts,
 * answering a prompt, and batch cancel, remove and retry. Each call resolves its job through
 * FindJobAsync, which accepts either a GUID or a numeric id. The Map overloads convert server
 * jobs, output lines and statuses into the API's message types. WatchJob polls every two seconds
 * rather than subscribing to changes. The prompt helpers work out a prompt's parameter type, which
 * decides both whether its value is hidden and how a reply is validated.
 */
using System.Globalization;
using Grpc.Core;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using Universal.Server.Services.Automation;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminJobGrpcService : Daldevel.PowerShellUniversal.Admin.V1.JobService.JobServiceBase
{
    /// <summary>
    /// Polls the job until it reaches a terminal status or the call is cancelled. Event sequences
    /// continue from the client's AfterEventSequence, so a client passing 10 gets 11 on the first
    /// event. Output resumes after AfterOutputSequence.
    /// </summary>
    public override async Task WatchJob(WatchJobRequest request, IServerStreamWriter<JobEvent> responseStream, ServerCallContext context)
    {
        ulong sequence = request.AfterEventSequence;
        ulong outputSequence = request.AfterOutputSequence;
        // Starts as null so the first pass always reports the current state, even to a
        // reconnecting client.
        JobStatus? previousState = null;
        // Stops the same open prompt from being sent on every poll. It only lasts for this call,
        // so a new WatchJob call sends the prompt again.
        var emittedPromptIds = new HashSet<long>();
        while (!context.CancellationToken.IsCancellationRequested)
        {
            var job = await FindJobAsync(request.JobId);
            if (previousState is null || previousState.Value != job.Status)
            {
                await responseStream.WriteAsync(new JobEvent { Sequence = ++sequence, Timestamp = Timestamp.FromDateTime(DateTime.UtcNow), StateChanged = new JobStateChanged { State = Map(job.Status) } }, context.CancellationToken);
                previousState = job.Status;
            }
            if (request.IncludeOutput)
            {
                ReadJobOutputResponse output;
                do
                {
                    // Reads at most 500 records per request. outputSequence moves to the highest
                    // record sequence seen, so the next request starts after it.
                    output = await ReadJobOutput(new ReadJobOutputRequest { JobId = request.JobId, AfterSequence = outputSequence, MaximumRecords = 500 }, context);
                    foreach (var record in output.Records)
                    {
                        // Drains all remaining output before Completed is sent, but only once the
                        // job is terminal. While the job runs, one batch is read per poll.
                        outputSequence = Math.Max(outputSequence, record.Sequence);
                        await responseStream.WriteAsync(new JobEvent { Sequence = ++sequence, Timestamp = Timestamp.FromDateTime(DateTime.UtcNow), Output = record }, context.CancellationToken);
                    }
                }
                while (IsTerminal(job.Status) && !output.EndOfOutput);
            }
            if (job.Status == JobStatus.WaitingOnFeedback)
            {
                // Only the first incomplete prompt is reported. Any later prompts appear on
                // following polls, after that one is answered.
                var prompt = (await _data.GetJobFeedback(new PowerShellUniversal.JobIdRequest(job.Id))).Value?.FirstOrDefault(x => !x.Complete);
                if (prompt is not null && emittedPromptIds.Add(prompt.Id))
                {
                    var mapped = MapPrompt(job, prompt);
                    await responseStream.WriteAsync(new JobEvent { Sequence = ++sequence, Timestamp = Timestamp.FromDateTime(DateTime.UtcNow), Prompt = new JobPrompt { PromptId = prompt.Id.ToString(), Message = prompt.Message ?? string.Empty, Secure = mapped.Secure, DisplayType = mapped.DisplayType, Value = mapped.Value } }, context.CancellationToken);
                }
            }
            if (IsTerminal(job.Status))
            {
                await responseStream.WriteAsync(new JobEvent { Sequence = ++sequence, Timestamp = Timestamp.FromDateTime(DateTime.UtcNow), Completed = new JobCompleted { State = Map(job.Status) } }, context.CancellationToken);
                return;
            }
            // Cancellation during the delay throws out of the loop instead of reaching the loop
            // condition.
            await Task.Delay(TimeSpan.FromSeconds(2), context.CancellationToken);
            await responseStream.WriteAsync(new JobEvent { Sequence = ++sequence, Timestamp = Timestamp.FromDateTime(DateTime.UtcNow), Heartbeat = new StreamHeartbeat() }, context.CancellationToken);
        }
    }

    /// <summary>
    /// Needs the job to be WaitingOnFeedback and the prompt id to match an incomplete prompt.
    /// Otherwise it fails with FailedPrecondition or NotFound. The reply is validated before it is
    /// stored, and the returned job is fetched again after the update.
    /// </summary>
    public override async Task<Daldevel.PowerShellUniversal.Admin.V1.Job> RespondToJobPrompt(RespondToJobPromptRequest request, ServerCallContext context)
    {
        var job = await FindJobAsync(request.JobId);
        if (job.Status != JobStatus.WaitingOnFeedback) throw new RpcException(new Status(StatusCode.FailedPrecondition, "Job is not waiting for input."));
        // Prompt ids are compared as strings against the long id's text form, so "007" does not
        // match prompt 7.
        var prompt = (await _data.GetJobFeedback(new PowerShellUniversal.JobIdRequest(job.Id))).Value?.FirstOrDefault(x => x.Id.ToString() == request.PromptId && !x.Complete) ?? throw AdminGrpc.NotFound("Job prompt");
        ValidatePromptResponse(ResolvePromptType(job, prompt), request.Response);
        prompt.Data = request.Response;
        prompt.Complete = true;
        await _data.UpdateJobFeedback(prompt);
        return Map(await FindJobAsync(request.JobId));
    }
    /// <summary>
    /// Each id gets its own ItemResult, so one failure does not stop the rest. A false result from
    /// CancelJobAsync becomes FAILED_PRECONDITION. Any other exception, including NotFound from
    /// FindJobAsync, is logged and becomes INTERNAL. Only cancellation of the call aborts the whole
    /// batch.
    /// </summary>
    public override async Task<BatchResult> CancelJobs(JobActionRequest request, ServerCallContext context)
    {
        ValidateBatch(request);
        var result = new BatchResult();
        foreach (var value in request.JobIds.Take(200))
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            try { var job = await FindJobAsync(value); var cancelled = await _jobs.CancelJobAsync(job.Id); result.Items.Add(new ItemResult { Id = value, Succeeded = cancelled, ErrorCode = cancelled ? string.Empty : "FAILED_PRECONDITION", MessageKey = cancelled ? string.Empty : "job.cannot_cancel" }); }
            catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogWarning(ex, "Failed to cancel admin gRPC job {JobId}.", value); result.Items.Add(new ItemResult { Id = value, ErrorCode = "INTERNAL", MessageKey = "job.cancel_failed" }); }
        }
        return result;
    }
    /// <summary>
    /// Archives each job. Only RpcException is turned into an item result, carrying the status code
    /// name and detail; any other exception fails the whole call.
    /// </summary>
    public override async Task<BatchResult> RemoveJobs(JobActionRequest request, ServerCallContext context)
    {
        ValidateBatch(request);
        var result = new BatchResult();
        foreach (var value in request.JobIds.Take(200))
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            try { var job = await FindJobAsync(value); await _jobs.ArchiveJobAsync(job); result.Items.Add(new ItemResult { Id = value, Succeeded = true }); }
            catch (RpcException rpc) { result.Items.Add(new ItemResult { Id = value, ErrorCode = rpc.StatusCode.ToString(), MessageKey = rpc.Status.Detail }); }
        }
        return result;
    }
    public override Task<BatchResult> RetryJobs(JobActionRequest request, ServerCallContext context) => Task.FromException<BatchResult>(AdminGrpc.Unimplemented("RetryJobs"));

    /// <summary>
    /// Throws NotFound when the lookup returns no job.
    /// </summary>
    private async Task<PowerShellUniversal.Job> FindJobAsync(string value) => (await _data.GetJob(ParseJobId(value))).Value ?? throw AdminGrpc.NotFound("Job");
    /// <summary>
    /// Allows 1 to 200 ids. This matches the Take(200) in the batch loops.
    /// </summary>
    private static void ValidateBatch(JobActionRequest request) { if (request.JobIds.Count == 0 || request.JobIds.Count > 200) throw AdminGrpc.Invalid("job.invalid_batch_size"); }
    /// <summary>
    /// ExitCode is 1 only for Failed and 0 otherwise. Version.Revision is the status name, so it
    /// changes whenever the status changes.
    /// </summary>
    internal static Daldevel.PowerShellUniversal.Admin.V1.Job Map(PowerShellUniversal.Job job) => new()
    {
        Resource = new ResourceRef { Id = job.Id.ToString(), Name = job.Id.ToString() },
        Script = new ResourceRef { Id = job.Script?.Id.ToString() ?? string.Empty, Name = job.ScriptFullPath ?? string.Empty },
        Schedule = new ResourceRef { Id = job.ScheduleId.ToString(), Name = job.Schedule ?? string.Empty },
        ParentJobId = job.ParentJobId?.ToString() ?? string.Empty,
        State = Map(job.Status), Environment = job.Environment ?? string.Empty, Computer = job.ComputerName ?? string.Empty,
        StartedBy = job.Identity?.Name ?? string.Empty, CreatedAt = AdminGrpc.Timestamp(job.CreatedTime), StartedAt = AdminGrpc.Timestamp(job.StartTime), CompletedAt = AdminGrpc.Timestamp(job.EndTime),
        ExitCode = job.Status == JobStatus.Failed ? 1 : 0, Version = new ResourceVersion { Revision = job.Status.ToString() }, Type = job.Type.ToString(), Status = job.Status.ToString(),
        StatusDescription = job.StatusDescription ?? string.Empty, ScriptVersion = job.ScriptCommitId ?? string.Empty, Trigger = job.Trigger ?? string.Empty,
        Credential = job.Credential ?? string.Empty, Tags = job.Tags ?? string.Empty, Source = job.Source.ToString(), RetryCount = job.RetryCount, Triggered = job.Triggered
    };
    /// <summary>
    /// Text prefers Data over Message. Output types without a listed case fall back to the Output
    /// stream.
    /// </summary>
    private static JobOutputRecord Map(PowerShellUniversal.JobOutput output, ulong sequence) => new()
    {
        Sequence = sequence,
        Stream = output.Type switch { JobOutputType.Verbose => JobOutputStream.Verbose, JobOutputType.Error => JobOutputStream.Error, JobOutputType.Warning => JobOutputStream.Warning, JobOutputType.Debug => JobOutputStream.Debug, JobOutputType.Information => JobOutputStream.Information, _ => JobOutputStream.Output },
        Text = output.Data ?? output.Message ?? string.Empty, Message = output.Message ?? string.Empty, Data = output.Data ?? string.Empty, Section = output.Section ?? string.Empty,
        Timestamp = AdminGrpc.Timestamp(output.Timestamp), ContentType = "text/plain"
    };
    /// <summary>
    /// Several server statuses share one client state; e.g. Completed and Complete both become
    /// Succeeded. Unlisted statuses map to Unspecified.
    /// </summary>
    private static JobState Map(JobStatus status) => status switch
    { JobStatus.Queued => JobState.Queued, JobStatus.Running => JobState.Running, JobStatus.WaitingOnFeedback or JobStatus.Suspended => JobState.Waiting, JobStatus.Completed or JobStatus.Completed => JobState.Succeeded, JobStatus.Failed or JobStatus.Failed => JobState.Failed, JobStatus.Canceling or JobStatus.Canceled => JobState.Canceled, JobStatus.Historical => JobState.Unspecified, _ => JobState.Unspecified };
    /// <summary>
    /// Canceling is not terminal, so a job being cancelled keeps being polled until it reaches
    /// Canceled.
    /// </summary>
    private static bool IsTerminal(JobStatus status) => status is JobStatus.Failed or JobStatus.Completed or JobStatus.Canceled or JobStatus.Historical or JobStatus.Completed or JobStatus.Failed;

    /// <summary>
    /// Throws when no job database is available; _database itself stays nullable for the callers
    /// that can work without it.
    /// </summary>
    private IDatabase Database => _database ?? throw new InvalidOperationException("Job database is unavailable.");

    /// <summary>
    /// A non-empty GUID becomes a GUID request. Any other text goes through AdminGrpc.ParseId, with
    /// errors reported against "job_id".
    /// </summary>
    internal static PowerShellUniversal.JobIdRequest ParseJobId(string value) => Guid.TryParse(value, out var guid) && guid != Guid.Empty ? new PowerShellUniversal.JobIdRequest(guid) : new PowerShellUniversal.JobIdRequest(AdminGrpc.ParseId(value, "job_id"));

    private async Task<PowerShellUniversal.Job[]> GetReadableChildrenAsync(long id, ServerCallContext context)
    {
        // Without a database, child jobs from the data service are returned without any per-child
        // read check.
        if (_database is null) return (await _data.GetChildJobs(new PowerShellUniversal.JobIdRequest(id))).ToArray();
        var children = (await Database.GetTable<PowerShellUniversal.Job>().WhereAsync(job => job.ParentJobId == id)).ToArray();
        // The read-all permission is checked once and passed to every per-child check, instead of
        // being looked up for each child.
        var canReadAllJobs = await HasPermissionAsync(context, "automation.jobs/read");
        var readable = new List<PowerShellUniversal.Job>();
        foreach (var child in children)
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            if (await CanReadJobAsync(child, context, canReadAllJobs)) readable.Add(child);
        }
        return readable.ToArray();
    }
    /// <summary>
    /// Secure prompts are always treated as Credential. Otherwise the prompt message is matched,
    /// ignoring case, against a parameter name of the job's script. It is Unknown when there is no
    /// database, no script or no matching parameter.
    /// </summary>
    private PowerShellUniversal.ParameterType ResolvePromptType(PowerShellUniversal.Job job, JobFeedback prompt)
    {
        if (prompt.Secure) return PowerShellUniversal.ParameterType.Credential;
        var script = _database?.Scripts.GetScript(job.ScriptFullPath);
        return script?.ScriptParameters?.FirstOrDefault(parameter => string.Equals(parameter.Name, prompt.Message, StringComparison.OrdinalIgnoreCase))?.DisplayType ?? PowerShellUniversal.ParameterType.Unknown;
    }
    private JobDetailPrompt MapPrompt(PowerShellUniversal.Job job, JobFeedback prompt)
    {
        var type = ResolvePromptType(job, prompt);
        // A prompt counts as secure if either its own flag or its resolved type says so. Its
        // stored value is then blanked before it leaves the server.
        var secure = prompt.Secure || type is PowerShellUniversal.ParameterType.SecureString or PowerShellUniversal.ParameterType.Credential;
        return new() { PromptId = prompt.Id.ToString(), Message = prompt.Message ?? string.Empty, Secure = secure, DisplayType = type.ToString(), Value = secure ? string.Empty : prompt.Data ?? string.Empty };
    }
    /// <summary>
    /// Only Boolean, Integer, DateTime, Date and TimeOnly replies are checked; every other type
    /// accepts any text. Integer parsing uses the invariant culture and the 32-bit range, so
    /// "2147483648" is rejected.
    /// </summary>
    private static void ValidatePromptResponse(PowerShellUniversal.ParameterType type, string value)
    {
        var valid = type switch
        {
            PowerShellUniversal.ParameterType.Boolean => bool.TryParse(value, out _),
            PowerShellUniversal.ParameterType.Integer => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _),
            PowerShellUniversal.ParameterType.DateTime => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _),
            PowerShellUniversal.ParameterType.Date => DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out _),
            PowerShellUniversal.ParameterType.TimeOnly => TimeOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out _),
            _ => true
        };
        if (!valid) throw AdminGrpc.Invalid("job.invalid_prompt_response");
    }
    /// <summary>
    /// A parameter counts as secure if its display type or .NET type name marks it as SecureString
    /// or PSCredential. Either the job parameter or the optional script definition can supply that
    /// mark.
    /// </summary>
    private static bool IsSecure(JobParameter parameter, ScriptParameter? definition = null) => parameter.DisplayType is PowerShellUniversal.ParameterType.SecureString or PowerShellUniversal.ParameterType.Credential || definition?.DisplayType is PowerShellUniversal.ParameterType.SecureString or PowerShellUniversal.ParameterType.Credential || parameter.Type is "System.Security.SecureString" or "System.Management.Automation.PSCredential" || definition?.Type is "System.Security.SecureString" or "System.Management.Automation.PSCredential";
    /// <summary>
    /// Copies the output tree recursively, so nesting depth equals recursion depth.
    /// </summary>
    private static JobPipelineNode MapPipelineNode(PipelineOutputNode output)
    {
        var node = new JobPipelineNode { Name = output.Name, Value = output.Value };
        node.Children.Add(output.Children.Select(MapPipelineNode));
        return node;
    }
}
