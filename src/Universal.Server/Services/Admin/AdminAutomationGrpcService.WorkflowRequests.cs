/*
 * Serves the workflow part of the admin automation gRPC service: listing, reading, designer
 * options, validation, deletion and starting workflows, plus mapping stored test runs and suites
 * into their gRPC messages. Each public workflow call first checks the schedule license, and
 * lookups by id go through RequireWorkflowAsync, which loads the workflow with its parameters and
 * applies its read permission. Validation builds a definition through the designer service, using
 * the same designer options the caller would get. Deletion runs under the WorkflowWrites semaphore
 * and requires a matching revision. Invocation either creates a one-time schedule or starts a job
 * at once.
 */
using System.Security.Claims;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using UniversalAutomation;
using WorkflowModel = PowerShellUniversal.Models.Workflows.Workflow;
using InvokeWorkflowRequest = Daldevel.PowerShellUniversal.Admin.V1.InvokeWorkflowRequest;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminAutomationGrpcService : AutomationService.AutomationServiceBase
{
    /// <summary>
    /// Null strings and filter lists become empty values. An EndTime equal to default is treated as
    /// not finished, so EndedAt is left unset. The id is formatted with the invariant culture, so
    /// it reads the same whatever the server's culture is.
    /// </summary>
    private static TestingRun MapTestingRun(PowerShellUniversal.Models.Testing.TestRun run) => new()
    {
        Id = run.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Path = run.Path ?? "",
        Status = (int)run.Status,
        StartedAt = AdminGrpc.Timestamp(run.StartTime),
        EndedAt = run.EndTime == default ? null : AdminGrpc.Timestamp(run.EndTime),
        Total = run.Total,
        Errors = run.ErrorCount,
        Failures = run.FailureCount,
        Skipped = run.SkippedCount,
        Ignored = run.IgnoredCount,
        NotRun = run.NotRunCount,
        Invalid = run.InvalidCount,
        Environment = run.Environment ?? "",
        Credential = run.Credential ?? "",
        Computer = run.Computer ?? "",
        Error = run.Error ?? "",
        Tags = { run.TagFilter ?? [] },
        ExcludedTags = { run.ExcludeTagFilter ?? [] },
        FullNames = { run.FullNameFilter ?? [] }
    };

    /// <summary>
    /// Durations are sent as ticks rather than as formatted times. Nested suites are mapped by
    /// calling this method again.
    /// </summary>
    private static TestingSuite MapTestingSuite(PowerShellUniversal.Models.Testing.TestSuite suite)
    {
        var value = new TestingSuite
        {
            Id = suite.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), Name = suite.Name ?? "",
            Description = suite.Description ?? "", Type = suite.Type ?? "", Result = suite.Result ?? "",
            Success = suite.Success, DurationTicks = suite.Time.Ticks
        };
        // Null child or case lists count as empty, so a leaf suite yields no children instead of
        // failing.
        value.Children.Add((suite.ChildSuites ?? []).Select(MapTestingSuite));
        value.Cases.Add((suite.TestCases ?? []).Select(test => new TestingCase
        {
            Name = test.Name ?? "", Description = test.Description ?? "", Result = test.Result ?? "",
            Success = test.Success, DurationTicks = test.Time.Ticks,
            FailureMessage = test.FailureMessage ?? "", FailureStackTrace = test.FailureStackTrace ?? ""
        }));
        return value;
    }

    /// <summary>
    /// The permission name is the access verb appended to a fixed prefix; for example "create"
    /// checks "automation.workflows/create".
    /// </summary>
    private Task<bool> WorkflowAuthorizedAsync(string access, ServerCallContext context) =>
        permissionHandler.IsAuthorized(context.GetHttpContext().User, $"automation.workflows/{access}");
    /// <summary>
    /// The workflow feature reuses the schedule license check. Callers without it get
    /// FailedPrecondition with the key WorkflowLicenseRequired.
    /// </summary>
    private void RequireWorkflowLicense(ServerCallContext context)
    {
        if (!ScheduleLicensed(context))
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "WorkflowLicenseRequired"));
    }
    /// <summary>
    /// The steps run in order: cancellation, id parsing, loading with parameters, NotFound when no
    /// row matches, then the read-permission check that gives PermissionDenied.
    /// </summary>
    private async Task<WorkflowModel> RequireWorkflowAsync(string id, ServerCallContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        var workflowId = AdminGrpc.ParseId(id, "workflow_id");
        var workflow = database.GetTable<WorkflowModel>().Include(item => item.WorkflowParameters)
            .FirstOrDefault(item => item.Id == workflowId) ?? throw AdminGrpc.NotFound("Workflow");
        if (!await CanReadWorkflowPermissionAsync(workflow, context))
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        return workflow;
    }
    /// <summary>
    /// A blank or whitespace ReadPermission leaves the workflow readable without any further
    /// permission check.
    /// </summary>
    private Task<bool> CanReadWorkflowPermissionAsync(WorkflowModel workflow, ServerCallContext context) =>
        string.IsNullOrWhiteSpace(workflow.ReadPermission) ? Task.FromResult(true)
            : permissionHandler.IsAuthorized(context.GetHttpContext().User, workflow.ReadPermission);

    public override async Task<ListWorkflowsResponse> ListWorkflows(ListWorkflowsRequest request, ServerCallContext context)
    {
        RequireWorkflowLicense(context);
        var readable = new List<WorkflowModel>();
        // Every workflow is loaded and filtered one by one before paging. The page total therefore
        // counts only the workflows this caller can read.
        foreach (var item in database.GetTable<WorkflowModel>().Include(item => item.WorkflowParameters).ToList())
            if (await CanReadWorkflowPermissionAsync(item, context)) readable.Add(item);
        var items = readable.OrderBy(item => item.Name).ToArray();
        var (skip, take) = AdminGrpc.Page(request.Page);
        var result = new ListWorkflowsResponse { Page = Page(items.Length, skip, take) };
        // List entries are projected with false, while GetWorkflow passes true for a single
        // workflow.
        foreach (var item in items.Skip(skip).Take(take)) result.Workflows.Add(await ProjectWorkflowAsync(item, context, false));
        return result;
    }
    public override async Task<Workflow> GetWorkflow(GetWorkflowRequest request, ServerCallContext context)
    {
        RequireWorkflowLicense(context);
        return await ProjectWorkflowAsync(await RequireWorkflowAsync(request.Id, context), context, true);
    }
    public override async Task<WorkflowDesignerOptions> GetWorkflowDesignerOptions(
        GetWorkflowDesignerOptionsRequest request, ServerCallContext context)
    {
        RequireWorkflowLicense(context);
        // CanRunLater needs both the HideRunLater setting off and the schedule create permission.
        // Because && short-circuits, the permission is not checked when run-later is hidden.
        var result = new WorkflowDesignerOptions
        {
            CanCreate = await WorkflowAuthorizedAsync("create", context),
            CanEditConsole = await AdminConsoleEditability.CanEditAsync(configurationService, gitSyncService, gitSettingsService, nodeNameService, database),
            CanRunLater = !database.Get<PowerShellUniversal.Settings>().First().HideRunLater
                && await ScheduleAuthorizedAsync(context.GetHttpContext().User, "create"),
            CanCreateSchedules = await ScheduleAuthorizedAsync(context.GetHttpContext().User, "create")
        };
        foreach (var group in await WorkflowDesigner(context).GetPaletteActivitiesAsync())
            foreach (var descriptor in group)
            {
                // The type name of a script activity is built from the script path. For example,
                // "Folder\Sub/Run.ps1" becomes "PSU.Script.Folder.Sub.Run.ps1", and a leading
                // separator is trimmed. An activity is left out when no script matches or the
                // caller may not use that script.
                if (descriptor.TypeName.StartsWith("PSU.Script.", StringComparison.Ordinal))
                {
                    var script = database.Get<PowerShellUniversal.Script>().FirstOrDefault(item =>
                        "PSU.Script." + item.FullPath?.Replace('\\', '.').Replace('/', '.').TrimStart('.') == descriptor.TypeName);
                    if (script is null || !await ScheduleWorkloadAuthorizedAsync(script.Resource, script.ReadPermission, context)) continue;
                }
                var activity = new WorkflowActivity
                {
                    TypeName = descriptor.TypeName, DisplayName = descriptor.TypeName == "Elsa.FlowDecision"
                        ? "Decision" : descriptor.DisplayName ?? descriptor.Name, Category = group.Key,
                    Description = descriptor.Description ?? ""
                };
                // Only browsable inputs are offered. An IsSerializable of null still counts as
                // serializable. Nullable types are unwrapped, so int? is reported as System.Int32.
                foreach (var input in descriptor.Inputs.Where(input => input.IsBrowsable == true && input.IsSerializable != false))
                    activity.Inputs.Add(new WorkflowActivityInput
                    {
                        Name = PowerShellUniversal.Workflows.Activities.ScriptParameterInputNames.ToStepInputName(input), DisplayName = input.DisplayName ?? input.Name, Description = input.Description ?? "",
                        Type = (Nullable.GetUnderlyingType(input.Type) ?? input.Type).FullName ?? "",
                        DefaultValue = input.DefaultValue?.ToString() ?? "", Synthetic = input.IsSynthetic
                    });
                result.Activities.Add(activity);
            }
        // Agent names are listed only for callers who may read intelligence agents.
        if (await permissionHandler.IsAuthorized(context.GetHttpContext().User, "intelligence.agents/read"))
            result.AiAgents.Add(database.Get<PowerShellUniversal.Models.Intelligence.AiAgent>().Select(item => item.Name));
        return result;
    }
    public override async Task<ValidationResult> ValidateWorkflow(ValidateWorkflowRequest request, ServerCallContext context)
    {
        RequireWorkflowLicense(context);
        var input = request.Workflow ?? throw AdminGrpc.Invalid("WorkflowRequired");
        // Only InvalidArgument failures become a validation violation on "steps", with the status
        // detail used as the message key. Any other RpcException, such as a missing license, still
        // propagates.
        try { await BuildWorkflowDefinitionAsync(input.Resource?.Name ?? "", input.Steps, context); return new ValidationResult { Valid = true }; }
        catch (RpcException exception) when (exception.StatusCode == StatusCode.InvalidArgument)
        { return new ValidationResult { Violations = { new FieldViolation
        { Field = "steps", Code = "invalid", MessageKey = exception.Status.Detail } } }; }
    }
    private async Task<string> BuildWorkflowDefinitionAsync(string name,
        IEnumerable<WorkflowDesignerStep> input, ServerCallContext context)
    {
        // The options are computed for the current caller, so the steps are checked against the
        // activities this user may see. Computing them repeats the license and permission checks.
        var options = await GetWorkflowDesignerOptions(new(), context);
        var ids = new HashSet<Guid>();
        // One set of Guids is shared by every top-level step read here, and reading starts at
        // depth 0. ToList reads all steps before the definition is built.
        var steps = input.Select(step => ReadWorkflowStep(step, options, ids, 0)).ToList();
        return WorkflowDesigner(context).BuildDefinitionJson(name, steps);
    }
    public override async Task<DeleteResourceResponse> DeleteWorkflow(DeleteResourceRequest request, ServerCallContext context)
    {
        RequireWorkflowLicense(context);
        // The editability check runs before the semaphore is taken. Once taken, the semaphore is
        // always released in the finally block.
        await EnsureEditableAsync();
        await WorkflowWrites.WaitAsync(context.CancellationToken);
        try
        {
            var workflow = await RequireWorkflowAsync(request.Id, context);
            if (workflow.ReadOnly) throw new RpcException(new Status(StatusCode.FailedPrecondition, "WorkflowReadOnly"));
            // A missing revision is rejected the same way as a stale one, with Aborted. A client
            // has to reload the workflow to get the current revision before deleting.
            if (string.IsNullOrWhiteSpace(request.ExpectedRevision)
                || request.ExpectedRevision != WorkflowRevision(workflow))
                throw new RpcException(new Status(StatusCode.Aborted, "WorkflowRevisionChanged"));
            await context.GetHttpContext().RequestServices.GetRequiredService<PowerShellUniversal.Platform.IModelService<WorkflowModel>>().DeleteAsync(workflow);
            return new DeleteResourceResponse { Deleted = true };
        }
        finally { WorkflowWrites.Release(); }
    }
    public override async Task<ScriptInvocation> InvokeWorkflow(InvokeWorkflowRequest request, ServerCallContext context)
    {
        RequireWorkflowLicense(context);
        var workflow = await RequireWorkflowAsync(request.WorkflowId, context);
        // A caller with no resolved identity is rejected before any inputs are read.
        var identity = await identityService.GetIdentityAsync()
            ?? throw new RpcException(new Status(StatusCode.Unauthenticated, "Unauthenticated"));
        var definitions = workflow.WorkflowParameters ?? [];
        // Any input name that is not a defined parameter rejects the whole request. Names are
        // compared with ordinal, case-sensitive equality.
        if (request.Inputs.Keys.Any(name => !definitions.Any(item => item.Name == name)))
            throw AdminGrpc.Invalid("WorkflowInvalidParameters");
        // Each defined parameter is sent as a string, taking the request value, then the default,
        // then an empty string. For example, with A (default "x") and B, the inputs {B:"y"} give
        // A="x" and B="y".
        var parameters = definitions.Select(item => new PowerShellUniversal.JobParameter { Name = item.Name,
            Type = "System.String", DisplayType = PowerShellUniversal.ParameterType.String,
            StringValue = request.Inputs.TryGetValue(item.Name, out var value) ? value : item.DefaultValue ?? "" }).ToList();
        // A required parameter fails only when its resolved value is blank, so a non-blank default
        // satisfies it.
        if (definitions.Any(item => item.Required && parameters.Any(parameter =>
            parameter.Name == item.Name && string.IsNullOrWhiteSpace(parameter.StringValue))))
            throw AdminGrpc.Invalid("job.required_parameter");
        // Running later needs the schedule create permission, an editable configuration, run-later
        // not hidden, and a time after the current UTC time. It returns an empty invocation with
        // no job id.
        if (request.RunAt is not null)
        {
            await RequireSchedulePermissionAsync("create", context);
            await EnsureEditableAsync();
            if (database.Get<PowerShellUniversal.Settings>().First().HideRunLater
                || request.RunAt.ToDateTime() <= DateTime.UtcNow)
                throw AdminGrpc.Invalid("job.invalid_run_at");
            // The "N" Guid format gives each one-time schedule a unique name made of letters and
            // digits only.
            await scheduleService.CreateAsync(new PowerShellUniversal.Schedule { Name = "One Time " + Guid.NewGuid().ToString("N"), Workflow = workflow.Name,
                ScheduleActionType = PowerShellUniversal.ScheduleActionType.Workflow, OneTime = request.RunAt.ToDateTime(),
                Identity = identity.Name, Parameters = parameters.Select(item => new PowerShellUniversal.ScheduleParameter
                { Name = item.Name, Type = item.Type, StringValue = item.StringValue }).ToList() });
            return new ScriptInvocation();
        }
        var started = await context.GetHttpContext().RequestServices
            .GetRequiredService<PowerShellUniversal.Services.IJobInvokerService>().InvokeWorkflow(new PowerShellUniversal.JobContext
            { ScriptId = workflow.Id, ScriptFullPath = workflow.Name, UserName = identity.Name,
              Roles = context.GetHttpContext().User.GetRoles().ToArray(),
              SecurityContext = context.GetHttpContext().RequestServices.GetRequiredService<PowerShellUniversal.IIntegratedRequestContextAccessor>().Current,
              JobParameters = parameters });
        // NotAuthorized maps to PermissionDenied; every other failure maps to FailedPrecondition.
        if (started.ResultType != PowerShellUniversal.ResponseType.Success)
            throw new RpcException(new Status(started.ResultType == PowerShellUniversal.ResponseType.NotAuthorized
                ? StatusCode.PermissionDenied : StatusCode.FailedPrecondition, "WorkflowRunFailed"));
        // The run id is returned when present; otherwise the job id is used.
        return new ScriptInvocation { JobId = started.RunId?.ToString() ?? started.JobId.ToString() };
    }
    /// <summary>
    /// The designer service is resolved from the request's services on each call.
    /// </summary>
    private static PowerShellUniversal.Workflows.WorkflowDesignerService WorkflowDesigner(ServerCallContext context) =>
        context.GetHttpContext().RequestServices.GetRequiredService<PowerShellUniversal.Workflows.WorkflowDesignerService>();
}
