/*
 * Serves the automation part of the admin gRPC API for schedules and scripts, and holds the
 * helpers the rest of the partial class shares. A mutating schedule call first checks that the
 * console is editable. It then loads the schedule through RequireScheduleAsync, which applies the
 * named permission and the Git branch filter and reloads the row with its parameters. Next it
 * refuses read-only schedules and compares the caller's expected revision with a SHA-256 hash of
 * the schedule's fields. Script calls are either passed to the scriptRuns collaborator or sent to
 * the job client, and entity results become reply messages through the Map and Revision helpers.
 */
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Cryptography;
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using static UniversalAutomation.ClaimsPrincipalExtensions;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminAutomationGrpcService : AutomationService.AutomationServiceBase
{
    /// <summary>
    /// The steps run in a fixed order: cancellation, editability, lookup with "delete" permission,
    /// the read-only check, then the revision check, so a read-only schedule is refused before any
    /// revision mismatch is reported. An empty ExpectedRevision skips the concurrency check
    /// entirely.
    /// </summary>
    public override async Task<DeleteResourceResponse> DeleteSchedule(DeleteResourceRequest request, Grpc.Core.ServerCallContext context) { context.CancellationToken.ThrowIfCancellationRequested(); await EnsureEditableAsync(); var schedule = await RequireScheduleAsync(request.Id, "delete", context); if (schedule.ReadOnly) throw new Grpc.Core.RpcException(new(Grpc.Core.StatusCode.FailedPrecondition, "This schedule is read-only.")); CheckRevision(request.ExpectedRevision, Revision(schedule)); await scheduleService.DeleteAsync(schedule); return new() { Deleted = true }; }
    /// <summary>
    /// Only the first 200 ids are processed, and ids past that get no item in the result. An
    /// RpcException for one id, such as not found, permission denied or read-only, becomes that
    /// item's ErrorCode and MessageKey, and the loop goes on. Any other exception aborts the whole
    /// batch. Enabled is stored inverted as Paused, and no revision check is made here.
    /// </summary>
    public override async Task<BatchResult> SetSchedulesEnabled(SetSchedulesEnabledRequest request, Grpc.Core.ServerCallContext context) { context.CancellationToken.ThrowIfCancellationRequested(); await EnsureEditableAsync(); var result = new BatchResult(); foreach (var id in request.ScheduleIds.Take(200)) { context.CancellationToken.ThrowIfCancellationRequested(); try { var schedule = await RequireScheduleAsync(id, "update", context); if (schedule.ReadOnly) throw new Grpc.Core.RpcException(new(Grpc.Core.StatusCode.FailedPrecondition, "This schedule is read-only.")); schedule.Paused = !request.Enabled; await scheduleService.UpdateAsync(schedule); result.Items.Add(new ItemResult { Id = id, Succeeded = true }); } catch (Grpc.Core.RpcException exception) { result.Items.Add(new ItemResult { Id = id, ErrorCode = exception.StatusCode.ToString(), MessageKey = exception.Status.Detail }); } } return result; }
    /// <summary>
    /// Unlike the other schedule operations, this one does not require an editable console. The
    /// "execute" permission is checked before the license. The reply carries the id of an operation
    /// recorded as already complete, not a job id, because TriggerAsync returns nothing that is
    /// read here.
    /// </summary>
    public override async Task<ScriptInvocation> RunSchedule(RunScheduleRequest request, Grpc.Core.ServerCallContext context) { var schedule = await RequireScheduleAsync(request.ScheduleId, "execute", context); RequireScheduleLicense(context); await scheduleTriggerService.TriggerAsync(new(schedule.Id)); var operation = operationRegistry.Complete("schedule.run", new ResourceRef { Id = request.ScheduleId, Name = schedule.Name ?? string.Empty }); return new() { OperationId = operation.Id }; }
    public override Task<BatchResult> MoveScripts(MoveScriptsRequest request, Grpc.Core.ServerCallContext context) => Missing<BatchResult>("MoveScripts");
    public override Task<JobRunOptions> GetScriptRunOptions(GetScriptRequest request, Grpc.Core.ServerCallContext context) => scriptRuns.GetScriptRunOptionsAsync(request.Id, context);
    public override Task<JobRunOptions> ResolveScriptRunParameters(ScriptRunParametersRequest request, Grpc.Core.ServerCallContext context) => scriptRuns.ResolveScriptRunParametersAsync(request, context);
    public override Task<UploadJobParameterResponse> UploadScriptParameter(UploadScriptParameterRequest request, Grpc.Core.ServerCallContext context) => scriptRuns.UploadScriptParameterAsync(request, context);
    public override Task<RerunJobResponse> RunScript(RunScriptRequest request, Grpc.Core.ServerCallContext context) => scriptRuns.RunScriptAsync(request, context);
    public override Task<ValidationResult> ValidateScript(ValidateScriptRequest request, Grpc.Core.ServerCallContext context) => Missing<ValidationResult>("ValidateScript");
    /// <summary>
    /// The script id is parsed before the cancellation check, so a malformed id is reported as an
    /// invalid argument even on a cancelled call. Blank computer and environment values are sent as
    /// null, and the caller's name and role claims go with the job. Only NotFound and NotAuthorized
    /// results are turned into errors. A JobId of zero or less comes back as an empty string.
    /// </summary>
    public override async Task<ScriptInvocation> InvokeScript(InvokeScriptRequest request, Grpc.Core.ServerCallContext context) { var id = AdminGrpc.ParseId(request.ScriptId, "script_id"); context.CancellationToken.ThrowIfCancellationRequested(); var user = context.GetHttpContext().User; var response = await client.InvokeScript(new PowerShellUniversal.JobContext { ScriptId = id, Computer = string.IsNullOrWhiteSpace(request.ComputerId) ? null : request.ComputerId, Environment = string.IsNullOrWhiteSpace(request.Environment) ? null : request.Environment, UserName = user.Identity?.Name, Roles = user.GetRoles().ToArray(), AdditionalParameters = new(request.Parameters) }); context.CancellationToken.ThrowIfCancellationRequested(); if (response.ResultType == PowerShellUniversal.ResponseType.NotFound) throw AdminGrpc.NotFound("Script"); if (response.ResultType == PowerShellUniversal.ResponseType.NotAuthorized) throw new Grpc.Core.RpcException(new(Grpc.Core.StatusCode.PermissionDenied, "PermissionDenied")); return new() { JobId = response.JobId > 0 ? response.JobId.ToString() : string.Empty }; }
    public override Task<ListScriptFoldersResponse> ListScriptFolders(ListScriptFoldersRequest request, Grpc.Core.ServerCallContext context) => Missing<ListScriptFoldersResponse>("ListScriptFolders");
    public override Task<ScriptFolder> SaveScriptFolder(SaveScriptFolderRequest request, Grpc.Core.ServerCallContext context) => Missing<ScriptFolder>("SaveScriptFolder");
    public override Task<DeleteResourceResponse> DeleteScriptFolder(DeleteResourceRequest request, Grpc.Core.ServerCallContext context) => Missing<DeleteResourceResponse>("DeleteScriptFolder");
    public override Task<ListScheduleQueueResponse> ListScheduleQueue(ListScheduleQueueRequest request, Grpc.Core.ServerCallContext context) => Missing<ListScheduleQueueResponse>("ListScheduleQueue");
    public override Task<BatchResult> RemoveQueuedExecutions(RemoveQueuedExecutionsRequest request, Grpc.Core.ServerCallContext context) => Missing<BatchResult>("RemoveQueuedExecutions");
    public override Task<ListTestSuitesResponse> ListTestSuites(ListTestSuitesRequest request, Grpc.Core.ServerCallContext context) => Missing<ListTestSuitesResponse>("ListTestSuites");
    public override Task<TestSuite> GetTestSuite(GetTestSuiteRequest request, Grpc.Core.ServerCallContext context) => Missing<TestSuite>("GetTestSuite");
    public override Task<TestSuite> SaveTestSuite(SaveTestSuiteRequest request, Grpc.Core.ServerCallContext context) => Missing<TestSuite>("SaveTestSuite");
    public override Task<DeleteResourceResponse> DeleteTestSuite(DeleteResourceRequest request, Grpc.Core.ServerCallContext context) => Missing<DeleteResourceResponse>("DeleteTestSuite");
    public override Task<ScriptInvocation> RunTestSuite(RunTestSuiteRequest request, Grpc.Core.ServerCallContext context) => Missing<ScriptInvocation>("RunTestSuite");
    public override Task<ListTriggersResponse> ListTriggers(ListTriggersRequest request, Grpc.Core.ServerCallContext context) => Missing<ListTriggersResponse>("ListTriggers");
    public override Task<Trigger> GetTrigger(GetTriggerRequest request, Grpc.Core.ServerCallContext context) => Missing<Trigger>("GetTrigger");
    public override Task<Trigger> SaveTrigger(SaveTriggerRequest request, Grpc.Core.ServerCallContext context) => Missing<Trigger>("SaveTrigger");
    public override Task<DeleteResourceResponse> DeleteTrigger(DeleteResourceRequest request, Grpc.Core.ServerCallContext context) => Missing<DeleteResourceResponse>("DeleteTrigger");

    /// <summary>
    /// Returns an already faulted task instead of throwing, so the Unimplemented error surfaces
    /// where the caller awaits the result.
    /// </summary>
    private static Task<T> Missing<T>(string method) => Task.FromException<T>(AdminGrpc.Unimplemented(method));
    /// <summary>
    /// Editability depends on configuration, Git sync and settings, the node name and the database
    /// together. When it is false, every mutating call fails with FailedPrecondition before
    /// touching any schedule.
    /// </summary>
    private async Task EnsureEditableAsync() { var editable = await AdminConsoleEditability.CanEditAsync(configurationService, gitSyncService, gitSettingsService, nodeNameService, database); if (!editable) throw new Grpc.Core.RpcException(new(Grpc.Core.StatusCode.FailedPrecondition, "Admin console is read-only.")); }
    /// <summary>
    /// The continuation token is the next skip offset as text. For example, total 50, skip 20, take
    /// 10 gives "30", while skip 40, take 10 reaches 50, which is not below the total, so the token
    /// is empty and marks the last page.
    /// </summary>
    private static PageInfo Page(long total, int skip, int take) => new() { TotalCount = total, TotalCountIsExact = true, ContinuationToken = skip + take < total ? (skip + take).ToString() : string.Empty };
    /// <summary>
    /// The resource name prefers FullPath over Name. Content and Documentation are filled only when
    /// includeContent is set. FolderPath falls back to empty for module scripts, otherwise to the
    /// directory of FullPath, so "Ops/Backup.ps1" gives "Ops". HasMandatoryParameters is false when
    /// ScriptParameters is null, and Disabled reflects DisableManualInvocation.
    /// </summary>
    private static Script Map(PowerShellUniversal.Script script, bool includeContent) => new() { Resource = new() { Id = script.Id.ToString(), Name = script.FullPath ?? script.Name ?? string.Empty, Revision = Revision(script) }, Description = script.Description ?? string.Empty, Content = includeContent ? (script.Content ?? string.Empty) : string.Empty, Documentation = includeContent ? (script.Documentation ?? string.Empty) : string.Empty, FolderId = script.FolderId?.ToString() ?? string.Empty, Environment = script.Environment ?? string.Empty, Disabled = script.DisableManualInvocation, CreatedAt = AdminGrpc.Timestamp(script.CreatedTime), Version = new() { Revision = Revision(script) }, ReadOnly = script.ReadOnly, Module = script.Module ?? string.Empty, Command = script.Command ?? string.Empty, MaxHistory = script.MaxHistory, ConcurrentJobs = script.ConcurrentJobs, Credential = script.Credential ?? string.Empty, DiscardPipeline = script.DiscardPipeline, ArchiveJobAfterCompletion = script.ArchiveJobAfterCompletion, RetryLimit = script.RetryLimit, TimeOut = script.TimeOut, WorkingDirectory = script.WorkingDirectory ?? string.Empty, PortalOutputType = (int)script.PortalOutputType, PortalBehavior = (int)script.PortalBehavior, PortalOpenInNewWindow = script.PortalOpenInNewWindow, PortalLeaveForm = script.PortalLeaveForm, DisplayOutputOnExecute = script.DisplayOutputOnExecute, Icon = script.Icon ?? string.Empty, FolderPath = script.FolderPath ?? (!string.IsNullOrWhiteSpace(script.Module) ? string.Empty : Path.GetDirectoryName(script.FullPath) ?? string.Empty), HasMandatoryParameters = script.ScriptParameters?.Any(parameter => parameter.Required) == true, Tags = { script.Tags ?? [] }, AvailableInBranches = { script.AvailableInBranch ?? [] }, ExecutionRoles = { script.ExecutionRole ?? [] }, Roles = { script.Role ?? [] } };
    /// <summary>
    /// Several source states collapse into one: Canceling and Active count as Running, Warning
    /// counts as Succeeded, and Error counts as Failed. Any status not listed maps to Unspecified
    /// rather than throwing.
    /// </summary>
    private static JobState MapJobState(PowerShellUniversal.JobStatus status) => status switch { PowerShellUniversal.JobStatus.Queued => JobState.Queued, PowerShellUniversal.JobStatus.Running or PowerShellUniversal.JobStatus.Canceling or PowerShellUniversal.JobStatus.Active => JobState.Running, PowerShellUniversal.JobStatus.WaitingOnFeedback => JobState.Waiting, PowerShellUniversal.JobStatus.Completed or PowerShellUniversal.JobStatus.Warning => JobState.Succeeded, PowerShellUniversal.JobStatus.Canceled => JobState.Canceled, PowerShellUniversal.JobStatus.TimedOut => JobState.TimedOut, PowerShellUniversal.JobStatus.Failed or PowerShellUniversal.JobStatus.Error => JobState.Failed, _ => JobState.Unspecified };
    /// <summary>
    /// Values that are not declared members are rejected as invalid arguments, for example 99 for
    /// an enum with members 0 to 3. Enum.IsDefined throws when the int argument does not match the
    /// enum's underlying type, so TEnum must be int-based.
    /// </summary>
    private static TEnum ParseEnum<TEnum>(int value) where TEnum : struct, System.Enum { if (!System.Enum.IsDefined(typeof(TEnum), value)) throw AdminGrpc.Invalid("Unknown enum value."); return (TEnum)System.Enum.ToObject(typeof(TEnum), value); }
    private static Schedule Map(PowerShellUniversal.Schedule schedule, IReadOnlyCollection<PowerShellUniversal.Script> scripts) => MapScriptSchedule(schedule, scripts);
    /// <summary>
    /// The hash covers only the listed properties, in this order, serialized to JSON and
    /// hex-encoded in upper case as 64 characters. Adding, removing or reordering properties
    /// changes every revision and makes clients' stored expected revisions fail with Aborted. Null
    /// parameters hash the same as an empty list, and parameter order counts.
    /// </summary>
    private static string Revision(PowerShellUniversal.Schedule schedule) { if (schedule == null) return string.Empty; var json = JsonSerializer.Serialize(new { schedule.Name, schedule.Description, schedule.Script, schedule.Scripts, schedule.Workflow, schedule.ScheduleActionType, schedule.Cron, schedule.TimeZoneString, schedule.Continuous, schedule.Delay, schedule.OneTime, schedule.Paused, schedule.ArchiveJobAfterCompletion, schedule.Computer, schedule.ComputerGroup, schedule.ComputerGroupInvocationType, schedule.Environment, schedule.Credential, schedule.Timeout, schedule.Condition, schedule.RandomDelay, schedule.RandomDelayMaximum, schedule.AvailableInBranch, schedule.Folder, schedule.EveryHour, schedule.EveryDay, schedule.DayOfWeek, schedule.EveryMonth, schedule.SpecificMonth, schedule.Minute, schedule.Hour, schedule.DayOfMonth, schedule.Day, schedule.Month, schedule.ReadOnly, Parameters = (schedule.Parameters ?? []).Select(parameter => new { parameter.Name, parameter.Value, parameter.Type, parameter.Variable }) }); return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))); }
    /// <summary>
    /// Unlike the schedule overload, this has no null guard, so callers must pass a loaded script.
    /// CommitId and Content are part of the hash, so a new commit or an edit to the content alone
    /// produces a new revision.
    /// </summary>
    private static string Revision(PowerShellUniversal.Script script) { var json = JsonSerializer.Serialize(new { script.CommitId, script.FullPath, script.Name, script.Content, script.Documentation, script.Description, script.FolderId, script.FolderPath, script.Module, script.Command, script.MaxHistory, script.Tags, script.AvailableInBranch, script.ConcurrentJobs, script.Credential, script.ExecutionRole, script.DiscardPipeline, script.ArchiveJobAfterCompletion, script.DisableManualInvocation, script.Environment, script.RetryLimit, script.TimeOut, script.WorkingDirectory, script.Role, script.PortalOutputType, script.PortalBehavior, script.PortalOpenInNewWindow, script.PortalLeaveForm, script.DisplayOutputOnExecute, script.Icon, script.ReadOnly }); return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))); }
    /// <summary>
    /// Creating a resource, where existing is null, needs no mask. Updating one needs at least one
    /// path, so that an empty mask cannot silently overwrite every field.
    /// </summary>
    private static void EnsureUpdateMask(object? existing, FieldMask? updateMask) { if (existing != null && (updateMask == null || updateMask.Paths.Count == 0)) throw AdminGrpc.Invalid("update_mask is required when updating an existing resource."); }
    /// <summary>
    /// Creation writes every field. An update writes a field only for the "*" wildcard or an exact,
    /// case-sensitive path match, so "name" will not match "Name".
    /// </summary>
    private static bool ShouldUpdate(object? existing, FieldMask? updateMask, string path) => existing == null || updateMask?.Paths.Contains("*") == true || updateMask?.Paths.Contains(path) == true;
    /// <summary>
    /// A blank value means no id and becomes 0. Anything else must parse, and a parse error is
    /// reported against the field "id".
    /// </summary>
    private static long ParseOptionalId(string value) => string.IsNullOrWhiteSpace(value) ? 0 : AdminGrpc.ParseId(value, "id");
    private static long? ParseNullableId(string value) => string.IsNullOrWhiteSpace(value) ? null : AdminGrpc.ParseId(value, "id");
    /// <summary>
    /// Comparison is ordinal, so a lower-case hex copy of an upper-case revision counts as changed.
    /// A mismatch gives Aborted so the client can reload and retry.
    /// </summary>
    private static void CheckRevision(string expected, string current) { if (!string.IsNullOrEmpty(expected) && !string.Equals(expected, current, StringComparison.Ordinal)) throw new Grpc.Core.RpcException(new(Grpc.Core.StatusCode.Aborted, "The resource revision has changed.")); }
    /// <summary>
    /// Resolved from the request's own services on each call, so it follows that request's scope.
    /// </summary>
    private PowerShellUniversal.Platform.IGitBranchFilterService ScheduleBranchFilter(Grpc.Core.ServerCallContext context) => context.GetHttpContext().RequestServices.GetRequiredService<PowerShellUniversal.Platform.IGitBranchFilterService>();
    /// <summary>
    /// The permission string is "automation.schedules", an optional ".name" suffix, then "/access".
    /// For example, "update" for "Nightly" checks "automation.schedules.Nightly/update", and a
    /// blank name checks "automation.schedules/update".
    /// </summary>
    private Task<bool> ScheduleAuthorizedAsync(System.Security.Claims.ClaimsPrincipal principal, string access, string? name = null) => permissionHandler.IsAuthorized(principal, $"automation.schedules{(string.IsNullOrWhiteSpace(name) ? "" : $".{name}")}/{access}", null);
    private async Task RequireSchedulePermissionAsync(string access, Grpc.Core.ServerCallContext context, string? name = null) { context.CancellationToken.ThrowIfCancellationRequested(); var authorized = await ScheduleAuthorizedAsync(context.GetHttpContext().User, access, name); if (!authorized) throw new Grpc.Core.RpcException(new(Grpc.Core.StatusCode.PermissionDenied, "PermissionDenied")); }
    /// <summary>
    /// When licenseService is null, the license service is resolved from the request's services on every call.
    /// </summary>
    private bool ScheduleLicensed(Grpc.Core.ServerCallContext context) => (licenseService ?? context.GetHttpContext().RequestServices.GetRequiredService<UniversalAutomation.Common.Interfaces.ILicenseService>()).IsLicensed();
    /// <summary>
    /// Fails with FailedPrecondition and the message key "ScheduleLicenseRequired" rather than
    /// PermissionDenied, since the caller may be authorized but the server is not licensed.
    /// </summary>
    private void RequireScheduleLicense(Grpc.Core.ServerCallContext context) { if (!ScheduleLicensed(context)) throw new Grpc.Core.RpcException(new(Grpc.Core.StatusCode.FailedPrecondition, "ScheduleLicenseRequired")); }
    /// <summary>
    /// A missing script gives NotFound. Missing read permission on the script's resource, or a
    /// script hidden by the branch filter, both give PermissionDenied here, unlike schedules, where
    /// the branch filter yields NotFound.
    /// </summary>
    private async Task<PowerShellUniversal.Script> RequireScheduleScriptAsync(string scriptId, Grpc.Core.ServerCallContext context) { var script = await scriptService.Get(new(AdminGrpc.ParseId(scriptId, "script_id"))) ?? throw AdminGrpc.NotFound("Script"); var allowed = await permissionHandler.IsAuthorized(context.GetHttpContext().User, $"{script.Resource}/read", null); if (!allowed || !ScheduleBranchFilter(context).Filter([script]).Any()) throw new Grpc.Core.RpcException(new(Grpc.Core.StatusCode.PermissionDenied, "PermissionDenied")); return script; }
    /// <summary>
    /// The lookup runs before the permission check, so an unknown id returns NotFound to any
    /// caller. A schedule hidden by the branch filter also reports NotFound. The final reload
    /// includes Parameters so that Revision and updates see them. If the row is not found, the
    /// service's copy is returned.
    /// </summary>
    private async Task<PowerShellUniversal.Schedule> RequireScheduleAsync(string id, string access, Grpc.Core.ServerCallContext context) { var schedule = await scheduleService.Get(new(AdminGrpc.ParseId(id, "schedule_id"))) ?? throw AdminGrpc.NotFound("Schedule"); await RequireSchedulePermissionAsync(access, context, schedule.Name); if (!ScheduleBranchFilter(context).IsAllowed(schedule)) throw AdminGrpc.NotFound("Schedule"); var persisted = database.GetTable<PowerShellUniversal.Schedule>().Include((Expression<Func<PowerShellUniversal.Schedule, List<PowerShellUniversal.ScheduleParameter>>>)(item => item.Parameters)).FirstOrDefault(item => item.Id == schedule.Id); return persisted ?? schedule; }
    /// <summary>
    /// A blank resource string is treated as unauthorized instead of checking "/execute" on an
    /// empty name.
    /// </summary>
    private async Task RequireScheduleTargetExecuteAsync(string resource, Grpc.Core.ServerCallContext context) { if (string.IsNullOrWhiteSpace(resource) || !await permissionHandler.IsAuthorized(context.GetHttpContext().User, $"{resource}/execute", null)) throw new Grpc.Core.RpcException(new(Grpc.Core.StatusCode.PermissionDenied, "PermissionDenied")); }
}
