/*
 * Part of the admin gRPC job service that covers access checks and several read paths. It checks a
 * requested run target against the allowed environments, credentials and computers, and decides
 * whether a finished job may be rerun. It also runs debugger commands against a job held at a
 * breakpoint, lists jobs for an identity, reports a schedule's dispatch queue and pages job
 * output. Every permission check goes through HasPermissionAsync, and RequirePermissionAsync turns
 * a false result into PermissionDenied. Whether _database was supplied decides whether
 * ReadJobOutput pages by record Id or by a plain offset.
 */
using System.Linq.Expressions;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using PowerShellUniversal.Utilities;
using PowerShellUniversal.Workflows;
using UniversalAutomation;
using UniversalAutomation.ViewModels;
using Job = PowerShellUniversal.Job;
using JobOutput = PowerShellUniversal.JobOutput;
using JobStatus = PowerShellUniversal.JobStatus;
using JobType = PowerShellUniversal.JobType;
using OrderDirection = PowerShellUniversal.OrderDirection;
using Schedule = PowerShellUniversal.Schedule;
using JobService = Daldevel.PowerShellUniversal.Admin.V1.JobService;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminJobGrpcService : JobService.JobServiceBase
{
    private static void ValidateExecution(
        PowerShellUniversal.JobContext execution,
        JobRunOptions options,
        PowerShellUniversal.Script script)
    {
        // With no script there is nothing to check, so any environment, credential or computer is
        // accepted as given.
        if (script is null) return;

        string environment = execution.Environment ?? "Default";
        if (!options.Environments.Any(entry => entry.Name.Equals(environment, StringComparison.OrdinalIgnoreCase)))
            throw AdminGrpc.Invalid("job.invalid_environment");

        // Only the exact name "Default" is replaced by the configured default environment. The
        // effective name then decides whether the run is container-based or integrated.
        string effective = environment == "Default" ? options.DefaultEnvironment : environment;
        bool container = options.Environments.Any(entry =>
            entry.Name.Equals(effective, StringComparison.OrdinalIgnoreCase) &&
            entry.Type == "Container");
        // Container and integrated runs always use the script's own credential, overriding
        // whatever the request carried. Container runs also drop the target computer.
        if (container || string.Equals(effective, "Integrated", StringComparison.OrdinalIgnoreCase))
            execution.Credential = script.Credential;
        if (container)
            execution.Computer = null;
        // A caller-chosen credential is only validated when the script has none of its own.
        // Otherwise it was just overwritten above for container or integrated runs.
        if (script.Credential is null && execution.Credential != null &&
            !options.Credentials.Contains(execution.Credential))
            throw AdminGrpc.Invalid("job.invalid_credential");
        if (execution.Computer != null && !options.Computers.Contains(execution.Computer))
            throw AdminGrpc.Invalid("job.invalid_computer");
    }

    private async Task<bool> CanRerunAsync(Job job, ServerCallContext context)
    {
        // Unfinished jobs and workflow jobs are never rerunnable, so the method returns false
        // before any lookup.
        if (!job.Status.IsFinished() || job.Type == JobType.Workflow) return false;

        string? resource;
        if (job.Type == JobType.Workflow)
        {
            var workflow = await Database.GetTable<PowerShellUniversal.Models.Workflows.Workflow>()
                .FirstOrDefaultAsync(workflow => workflow.Name == job.ScriptFullPath);
            resource = workflow?.Resource;
        }
        else
        {
            var script = Database.Scripts.GetScript(job.ScriptFullPath);
            // A missing script or one with manual invocation disabled leaves no resource, so the
            // method returns false without a permission lookup.
            resource = script is null || script.DisableManualInvocation ? null : script.Resource;
        }

        // The required permission is the resource plus "/execute", e.g. resource "R" needs
        // "R/execute".
        return resource is { } && await HasPermissionAsync(context, resource + "/execute");
    }

    private async Task RequireRerunAsync(Job job, ServerCallContext context)
    {
        // The precondition checks come before the permission check, so callers get a specific
        // FailedPrecondition reason rather than a generic PermissionDenied. A missing script still
        // ends in PermissionDenied through CanRerunAsync.
        if (!job.Status.IsFinished() || job.Type == JobType.Workflow)
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "job.cannot_rerun"));
        if (job.Type != JobType.Workflow &&
            Database.Scripts.GetScript(job.ScriptFullPath)?.DisableManualInvocation == true)
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "job.manual_execution_disabled"));

        if (!await CanRerunAsync(job, context))
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
    }

    private async Task RequirePermissionAsync(ServerCallContext context, string permission)
    {
        if (!await HasPermissionAsync(context, permission))
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
    }

    public override async Task<ExecuteJobDebugCommandResponse> ExecuteJobDebugCommand(
        ExecuteJobDebugCommandRequest request, ServerCallContext context)
    {
        var job = await FindJobAsync(request.JobId);
        await RequirePermissionAsync(context, "automation.terminals/execute");
        // A blank command is reported the same way as a job that is not at a breakpoint.
        if (job.Status != JobStatus.InBreakpoint || string.IsNullOrWhiteSpace(request.Command))
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "job.no_active_breakpoint"));
        if (_debuggerService is null) throw new InvalidOperationException("Debugger service is unavailable.");

        // The linked source cancels on client cancellation as well as on the timeout set below.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
        // With no client deadline the budget is 30 seconds. Otherwise it is the time left until
        // the deadline, capped at 30 seconds: a deadline 10 s away gives 10 s, and one 2 minutes
        // away gives 30 s.
        var remaining = context.Deadline == DateTime.MaxValue
            ? TimeSpan.FromSeconds(30)
            : context.Deadline - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero)
            throw new RpcException(new Status(StatusCode.DeadlineExceeded, "job.debug_timeout"));
        cancellation.CancelAfter(remaining <
            TimeSpan.FromSeconds(30) ? remaining :
            TimeSpan.FromSeconds(30));
        try
        {
            var output = await PowerShellUniversal.Automation.DebuggerCommandRunner.ExecuteAsync(
                Database, _debuggerService, job, request.Command, cancellation.Token);
            return new ExecuteJobDebugCommandResponse { Output = output };
        }
        catch (InvalidOperationException exception) when (exception.Message.StartsWith("job.", StringComparison.Ordinal))
        {
            throw new RpcException(new Status(StatusCode.FailedPrecondition, exception.Message));
        }
        catch (OperationCanceledException) when (!context.CancellationToken.IsCancellationRequested)
        {
            throw new RpcException(new Status(StatusCode.DeadlineExceeded, "job.debug_timeout"));
        }
    }

    public AdminJobGrpcService(
        IJobDataService dataService,
        IJobService jobService,
        Microsoft.Extensions.Logging.ILogger<AdminJobGrpcService> logger,
        IDatabase? database = null,
        IJobInvokerService? jobInvoker = null,
        IModelService<Schedule>? schedules = null,
        IDebuggerService? debugger = null,
        IWorkflowVisualizerService? visualizer = null,
        PowerShellUniversal.Automation.DefaultParameterValueService? defaultValues = null,
        PowerShellUniversal.Automation.ScriptParameterParser? parameterParser = null,
        IPermissionHandler? permissions = null,
        IIntegratedRequestContextAccessor? securityContexts = null,
        IMemoryCache? uploadCache = null)
    {
        // Only the first three dependencies are required. The rest default to null when not
        // supplied.
        _data = dataService;
        _jobs = jobService;
        _logger = logger;
        // Optional dependencies are stored with null-forgiving assignments. Code that uses _database or
        // _debuggerService checks them for null first.
        _database = database!;
        _jobInvoker = jobInvoker!;
        _scheduleService = schedules!;
        _debuggerService = debugger!;
        _workflowVisualizerService = visualizer!;
        _parameterValues = defaultValues!;
        _parameterParser = parameterParser!;
        _pipelinePermissionHandler = permissions!;
        _requestAccessor = securityContexts!;
        _cache = uploadCache!;
    }

    private async Task<ListJobsResponse> ListIdentityJobsAsync(
        ListJobsRequest request, ServerCallContext context)
    {
        await RequirePermissionAsync(context, "security.identities/read");
        var (skip, take) = AdminGrpc.Page(request.Page);
        var page = new JobPagedViewModel { Skip = skip, Take = take, Identity = request.Identity,
            OrderBy = nameof(PowerShellUniversal.Job.Id), OrderDirection = OrderDirection.Descending };
        var (values, totalCount, totalCountIsExact) = await GetReadablePageAsync(page, context);
        context.CancellationToken.ThrowIfCancellationRequested();
        var response = new ListJobsResponse { Page = new PageInfo { TotalCount = totalCount,
            TotalCountIsExact = totalCountIsExact,
            ContinuationToken = values.Length == take && totalCount > (long)skip + take
                ? (skip + take).ToString() : string.Empty } };
        response.Jobs.Add(values.Select(Map));
        return response;
    }

    private async Task<bool> CanReadJobAsync(Job job, ServerCallContext context, bool canReadAllJobs)
    {
        // A job-specific read permission is decisive on its own; canReadAllJobs does not bypass
        // it.
        if (!string.IsNullOrWhiteSpace(job.ReadPermission))
            return await HasPermissionAsync(context, job.ReadPermission!);
        // Without one, the per-job permission such as "automation.jobs.42/read" is only checked
        // when the caller lacks read access to all jobs.
        return canReadAllJobs ||
            await HasPermissionAsync(context, $"automation.jobs.{job.Id}/read");
    }

    internal async Task<string[]> GetReadableJobPermissionsAsync(ServerCallContext context)
    {
        // Collects each distinct non-null read permission across all jobs, then keeps only those
        // the caller holds. Blank ones are skipped.
        var permissions = await Database.Jobs.QueryAsync(query => Task.FromResult<IEnumerable<string>>(query
            .Where(job => job.ReadPermission != null)
            .Select(job => job.ReadPermission!)
            .Distinct()
            .ToArray()));
        var readable = new List<string>();
        foreach (var permission in permissions)
        {
            // Cancellation is checked before each permission lookup, since the list can be long
            // and each check awaits.
            context.CancellationToken.ThrowIfCancellationRequested();
            if (!string.IsNullOrWhiteSpace(permission) && await HasPermissionAsync(context, permission))
                readable.Add(permission);
        }
        return readable.ToArray();
    }

    public override async Task<ScheduleDispatchQueue> GetScheduleDispatchQueue(
        GetScheduleDispatchQueueRequest request,
        ServerCallContext context)
    {
        // The name is validated before any permission check, so a missing name gives
        // InvalidArgument, not PermissionDenied.
        if (string.IsNullOrWhiteSpace(request.ScheduleName))
            throw AdminGrpc.Invalid("RequiredFields");

        await RequirePermissionAsync(context, "automation.jobs/read");
        var schedules = await Database.GetTable<Schedule>().FirstOrDefaultAsync(item => item.Name == request.ScheduleName);
        var schedule = schedules ?? throw AdminGrpc.NotFound("Schedule");
        await RequirePermissionAsync(context, $"automation.schedules.{schedule.Name}/read");
        // A schedule hidden by the branch filter yields NotFound, the same as a missing one, so
        // callers cannot tell them apart.
        if (!context.GetHttpContext().RequestServices
            .GetRequiredService<IGitBranchFilterService>().IsAllowed(schedule))
            throw AdminGrpc.NotFound("Schedule");

        var entries = await Database.GetTable<PowerShellUniversal.Models.Automation.JobQueue>()
            .WhereAsync(item => item.Schedule == schedule.Name);
        // Id breaks ties between entries with equal timestamps, keeping the order stable.
        var orderedEntries = entries.ToEnumerable()
            .OrderBy(item => item.TimeStamp)
            .ThenBy(item => item.Id)
            .ToArray();

        // When the earliest entry has a correlation id, the queue is rebuilt from that correlation
        // only. It keeps entries for this schedule or with no schedule, so this schedule's entries
        // with other correlation ids are dropped.
        if (orderedEntries.Length != 0 && orderedEntries[0].CorrelationId != Guid.Empty)
        {
            var correlationId = orderedEntries[0].CorrelationId;
            var correlated = await Database.GetTable<PowerShellUniversal.Models.Automation.JobQueue>()
                .WhereAsync(item => item.CorrelationId == correlationId &&
                    (item.Schedule == schedule.Name || item.Schedule == null || item.Schedule == string.Empty));
            orderedEntries = correlated.ToEnumerable().OrderBy(item => item.TimeStamp).ThenBy(item => item.Id).ToArray();
        }

        context.CancellationToken.ThrowIfCancellationRequested();

        var queue = new ScheduleDispatchQueue();
        // Null strings become empty because protobuf string fields do not accept null.
        queue.Entries.Add(orderedEntries.Select(item => new JobQueueEntry
        {
            TimeStamp = AdminGrpc.Timestamp(item.TimeStamp),
            Script = item.Script ?? "",
            Schedule = item.Schedule ?? "",
            Computer = item.Computer ?? "",
            ComputerGroup = item.ComputerGroup ?? "",
            Description = item.Description ?? ""
        }));
        return queue;
    }

    public override async Task<Daldevel.PowerShellUniversal.Admin.V1.Job> GetJob(GetJobRequest request, ServerCallContext context)
    {
        var job = await FindJobAsync(request.Id);
        return Map(job);
    }

    public override async Task<ReadJobOutputResponse> ReadJobOutput(
        ReadJobOutputRequest request, ServerCallContext context)
    {
        var job = await FindJobAsync(request.JobId);
        var jobId = job.Id;
        // A non-positive maximum means 100, and anything larger is capped at 500: 0 gives 100,
        // 1000 gives 500.
        int maximum = request.MaximumRecords <= 0 ? 100 : Math.Min(request.MaximumRecords, 500);
        // Without a database, AfterSequence is an offset passed as an int Skip, so it must also
        // fit in int.
        if (request.AfterSequence > long.MaxValue || _database is null && request.AfterSequence > int.MaxValue)
            throw AdminGrpc.Invalid("after_sequence is too large.");

        long afterId = (long)request.AfterSequence;
        // One extra record is fetched beyond the maximum to detect whether more output remains.
        var output = _database is null
            ? await _data.GetJobOutput(new JobIdRequest(jobId)
            {
                Skip = (int)request.AfterSequence, Take = maximum + 1
            })
            : await _database.GetTable<JobOutput>().PageAsync(
                record => record.JobId == jobId && record.Id > afterId,
                record => record.Id, OrderDirection.Ascending, 0, maximum + 1);
        var values = output.ToArray();
        context.CancellationToken.ThrowIfCancellationRequested();
        var response = new ReadJobOutputResponse();
        var page = _database is null ? values.Take(maximum).ToArray()
            : values.Take(maximum).OrderBy(record => record.Timestamp).ThenBy(record => record.Id).ToArray();
        for (int i = 0; i < page.Length; i++)
            response.Records.Add(Map(page[i], _database is null ? request.AfterSequence + (ulong)i + 1 : (ulong)page[i].Id));
        response.NextSequence = _database is null ? request.AfterSequence + (ulong)page.Length
            : page.Length == 0 ? request.AfterSequence : page.Max(record => (ulong)record.Id);
        // Output has ended only when the job is terminal and the extra record was not returned:
        // with a maximum of 100, 101 values mean more remain.
        response.EndOfOutput = IsTerminal(job.Status) && values.Length <= maximum;
        return response;
    }
}
