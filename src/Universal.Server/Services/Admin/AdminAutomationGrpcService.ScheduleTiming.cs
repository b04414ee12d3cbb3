/*
 * Serves the gRPC calls that resolve and upload schedule parameters, and holds the helpers that
 * turn schedule timing input into the stored model and back. Script requests go through
 * AuthorizeScheduleFormAsync, which loads the schedule and checks permissions in a fixed order
 * before scriptRuns does the parameter work. Workflow requests take a separate branch that passes
 * on only the parameters the workflow declares. ApplyScheduleTiming writes one timing kind onto a
 * model, ValidateScriptSchedule checks the finished model against the database, and
 * MapScriptSchedule turns the model back into its wire form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cronos;
using Grpc.Core;
using NodaTime;
using PowerShellUniversal;
using Schedule = PowerShellUniversal.Schedule;
using Script = PowerShellUniversal.Script;
using AutomationService = Daldevel.PowerShellUniversal.Admin.V1.AutomationService;
using ScheduleParametersRequest = Daldevel.PowerShellUniversal.Admin.V1.ScheduleParametersRequest;
using JobRunOptions = Daldevel.PowerShellUniversal.Admin.V1.JobRunOptions;
using UploadJobParameterResponse = Daldevel.PowerShellUniversal.Admin.V1.UploadJobParameterResponse;
using UploadScheduleParameterRequest = Daldevel.PowerShellUniversal.Admin.V1.UploadScheduleParameterRequest;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminAutomationGrpcService : AutomationService.AutomationServiceBase
{
    /// <summary>
    /// Returns the single script named by the form, plus the stored schedule, or null when no
    /// ScheduleId was sent, which means a new schedule is being created. The existing schedule is
    /// loaded first because its name and presence decide whether the "create" or "update"
    /// permission is checked.
    /// </summary>
    private async Task<(Script Script, Schedule? Schedule)> AuthorizeScheduleFormAsync(ScheduleParametersRequest form, ServerCallContext context)
    {
        if (!string.IsNullOrWhiteSpace(form.ScriptId)) await RequireScheduleScriptAsync(form.ScriptId, context); Schedule? existing = string.IsNullOrWhiteSpace(form.ScheduleId) ? null : await RequireScheduleAsync(form.ScheduleId, "read", context);
        await RequireSchedulePermissionAsync(existing is null ? "create" : "update", context, existing?.Name); await EnsureEditableAsync(); RequireScheduleLicense(context);
        // Only editable script schedules can be used here; workflow schedules go through the other
        // branch of ResolveScheduleParameters.
        if (existing?.ReadOnly == true) throw AdminGrpc.Invalid("ScheduleReadOnly"); if (existing is not null && existing.ScheduleActionType != ScheduleActionType.Script) throw AdminGrpc.Invalid("ScheduleScriptRequired");
        // Parameters are resolved against exactly one script, so zero or several paths are
        // rejected even when each one passes authorization.
        var scripts = await RequireScheduledScriptsAsync(form.ScriptPaths, context, true); if (scripts.Length != 1) throw AdminGrpc.Invalid("ScheduleSingleScriptParameters"); return (scripts[0], existing);
    }

    public override async Task<JobRunOptions> ResolveScheduleParameters(ScheduleParametersRequest request, ServerCallContext context)
    {
        // Exact, case-sensitive match; any other ActionType, blank included, takes the script
        // path.
        if (request.ActionType == "Workflow")
        {
            Schedule? existing = string.IsNullOrWhiteSpace(request.ScheduleId) ? null : await RequireScheduleAsync(request.ScheduleId, "read", context); await RequireSchedulePermissionAsync(existing is null ? "create" : "update", context, existing?.Name); await EnsureEditableAsync(); RequireScheduleLicense(context);
            if (existing?.ReadOnly == true) throw AdminGrpc.Invalid("ScheduleReadOnly"); if (existing is not null && existing.ScheduleActionType != ScheduleActionType.Workflow) throw AdminGrpc.Invalid("ScheduleInvalidFields");
            var workflow = await RequireScheduleWorkflowAsync(request.Workflow, context); await RequireScheduleTargetExecuteAsync(workflow.Resource, context);
            // Case-insensitive set of declared names, with null names dropped by OfType. For
            // example, if the workflow declares "Path" and the request sends "path" and "Extra",
            // only "path" is passed on. With no WorkflowParameters the set is empty and every
            // submitted value is dropped.
            var names = workflow.WorkflowParameters?.Select(parameter => parameter.Name).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return WorkflowParameterOptions(workflow, existing, request.Parameters.Where(parameter => names.Contains(parameter.Name)), request.ChangedParameterNames.Where(names.Contains));
        }
        var (script, schedule) = await AuthorizeScheduleFormAsync(request, context); return await scriptRuns.GetScheduleParameterOptionsAsync(script, schedule, request.Parameters, request.ChangedParameterNames, request.ParameterSet, context.CancellationToken, false);
    }

    public override async Task<UploadJobParameterResponse> UploadScheduleParameter(UploadScheduleParameterRequest request, ServerCallContext context)
    {
        // An upload is authorized exactly like a parameter resolve, so a form that could not be
        // resolved cannot receive files either.
        var form = request.Form ?? throw AdminGrpc.Invalid("ScheduleFormRequired"); var (script, schedule) = await AuthorizeScheduleFormAsync(form, context); return await scriptRuns.UploadScheduleParameterAsync(script, schedule, request, context, false);
    }

    /// <summary>
    /// Accepts a computer of type Computer by exact, case-sensitive name, or a group name followed
    /// by " (All)" or " (Any)". A group "Web" therefore matches "Web (All)" but not plain "Web".
    /// </summary>
    private bool ValidScheduleComputer(string computer) => database.Get<Computer>().Any(item => item.Type == ComputerType.Computer && item.Name == computer) || database.Get<ComputerGroup>().Any(group => computer == group.Name + " (All)" || computer == group.Name + " (Any)");
    private static string? EmptyScheduleValue(string value) => string.IsNullOrWhiteSpace(value) ? null : value;
    /// <summary>
    /// "Default" in any casing counts as no value, as does blank text, so both are reported as
    /// empty.
    /// </summary>
    private static string? DefaultScheduleValue(string value) => string.Equals(value, "Default", StringComparison.OrdinalIgnoreCase) ? null : EmptyScheduleValue(value);
    private static void ApplyScheduleTiming(PowerShellUniversal.Schedule model, Daldevel.PowerShellUniversal.Admin.V1.Schedule input)
    {
        // The kind flags and the Cron, OneTime and Delay fields are cleared first, so switching
        // from one kind to another leaves none of the old timing active. Minute, Hour, Day and
        // Month are not reset here and keep their old values unless the kind is Simple.
        string kind = string.IsNullOrWhiteSpace(input.Kind) ? "Cron" : input.Kind; model.Cron = null; model.OneTime = null; model.Continuous = false; model.Delay = null; model.EveryHour = model.EveryDay = model.DayOfWeek = model.EveryMonth = model.SpecificMonth = false;
        switch (kind)
        {
            // The text is stored as given; cron syntax is checked later by ValidateScriptSchedule.
            case "Cron": model.Cron = input.CronExpression; return;
            // NaN, infinities, negatives and values above TimeSpan's range are rejected before
            // FromSeconds is called. For example, 90 gives a 1.5-minute delay between runs.
            case "Continuous": if (!double.IsFinite(input.DelaySeconds) || input.DelaySeconds < 0 || input.DelaySeconds > TimeSpan.MaxValue.TotalSeconds) throw AdminGrpc.Invalid("ScheduleInvalidDelay"); model.Continuous = true; model.Delay = TimeSpan.FromSeconds(input.DelaySeconds); return;
            case "OneTime":
                // The zone comes from model.TimeZoneString, so the caller must set the time zone
                // before applying timing. "2030-05-01T14:30" parses with the first of the three
                // formats.
                DateTimeZone zone = ScheduleTimeZone(model.TimeZoneString); if (!DateTime.TryParseExact(input.OneTimeLocal, ["yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fffffff"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime local)) throw AdminGrpc.Invalid("ScheduleInvalidDate");
                // MapLocal returns no match for a time skipped by a forward clock change and two
                // matches for a repeated hour, and both cases are refused. Otherwise the time is
                // stored in UTC: 14:30 in a zone at UTC+2 is stored as 12:30.
                var mapped = zone.MapLocal(LocalDateTime.FromDateTime(DateTime.SpecifyKind(local, DateTimeKind.Unspecified))); if (mapped.Count != 1) throw AdminGrpc.Invalid("ScheduleAmbiguousDate"); model.OneTime = mapped.Single().ToInstant().ToDateTimeUtc(); return;
            case "Simple":
                model.Minute = input.Minute; model.Hour = input.Hour; model.DayOfMonth = input.DayOfMonth; model.Day = input.Days.ToArray(); model.Month = input.Months.ToArray();
                switch (input.SimpleFrequency)
                {
                    case "EveryHour": model.EveryHour = true; break; case "EveryDay": model.EveryDay = true; break; case "SpecificDay": model.DayOfWeek = true; break; case "EveryMonth": model.EveryMonth = true; break; case "SpecificMonth": model.SpecificMonth = true; break; default: throw AdminGrpc.Invalid("ScheduleInvalidFrequency");
                }
                // Because && binds tighter than ||, DayOfMonth is range-checked only for
                // EveryMonth and SpecificMonth. EveryDay with DayOfMonth 0 passes, while
                // EveryMonth with 0 fails. SpecificDay needs at least one day, and SpecificMonth
                // needs at least one month.
                if (model.Minute is < 0 or > 59 || model.Hour is < 0 or > 23 || (model.EveryMonth || model.SpecificMonth) && model.DayOfMonth is < 1 or > 31 || model.DayOfWeek && model.Day.Length == 0 || model.SpecificMonth && model.Month.Length == 0) throw AdminGrpc.Invalid("ScheduleInvalidFrequency");
                return;
            default: throw AdminGrpc.Invalid("ScheduleInvalidKind");
        }
    }
    private static DateTimeZone ScheduleTimeZone(string zone)
    {
        // Lookup order is: blank gives UTC, "System Default" gives the host zone, then an IANA id,
        // then a Windows id converted to IANA (for example "Pacific Standard Time"), and anything
        // else is rejected.
        return string.IsNullOrWhiteSpace(zone) ? DateTimeZone.Utc : zone == "System Default" ? DateTimeZoneProviders.Tzdb.GetSystemDefault() : DateTimeZoneProviders.Tzdb.GetZoneOrNull(zone) ?? (TimeZoneInfo.TryConvertWindowsIdToIanaId(zone, out var iana) ? DateTimeZoneProviders.Tzdb.GetZoneOrNull(iana) : null) ?? throw AdminGrpc.Invalid("ScheduleInvalidTimeZone");
    }
    private void ValidateScriptSchedule(PowerShellUniversal.Schedule model, Schedule? existing, ServerCallContext context)
    {
        // ScheduleTimeZone is called only so that an unknown zone throws; its result is not used.
        if (string.IsNullOrWhiteSpace(model.Name) || model.Timeout < 0 || model.RandomDelayMaximum < 0 || !model.Valid) throw AdminGrpc.Invalid("ScheduleInvalidFields"); ScheduleTimeZone(model.TimeZoneString);
        // Only a changed one-time date must lie in the future, so re-saving a schedule whose
        // unchanged date has passed still works. A null OneTime compares false and never throws
        // here.
        if (model.OneTime != existing?.OneTime && model.OneTime <= DateTime.UtcNow) throw AdminGrpc.Invalid("ScheduleDateMustBeFuture");
        // Cron is checked only when the schedule is neither continuous nor one-time. Cronos
        // reports a bad expression as CronFormatException, which is turned into
        // ScheduleInvalidCron.
        if (!model.Continuous && model.OneTime is null) { try { _ = CronExpression.Parse(model.ToCron() ?? string.Empty); } catch (CronFormatException) { throw AdminGrpc.Invalid("ScheduleInvalidCron"); } }
        // Names must be unique regardless of case; the schedule being saved is excluded by its Id,
        // so renaming it to its own name is allowed.
        if (database.Get<Schedule>().Any(item => item.Id != model.Id && string.Equals(item.Name, model.Name, StringComparison.OrdinalIgnoreCase))) throw new RpcException(new Status(StatusCode.AlreadyExists, "ScheduleNameExists"));
        context.CancellationToken.ThrowIfCancellationRequested();
    }
    private static Daldevel.PowerShellUniversal.Admin.V1.Schedule MapScriptSchedule(PowerShellUniversal.Schedule schedule, IReadOnlyCollection<Script> scripts)
    {
        // One revision value fills both Resource and Version. ScriptId is the first known script
        // whose path appears in the schedule, compared without regard to case, or empty if none
        // does. Kind is chosen in the order Continuous, OneTime, Cron, Simple, and SimpleFrequency
        // falls back to EveryHour when no flag is set.
        string revision = Revision(schedule); var output = new Daldevel.PowerShellUniversal.Admin.V1.Schedule { Resource = new() { Id = schedule.Id.ToString(), Name = schedule.Name ?? string.Empty, Revision = revision }, Version = new() { Revision = revision }, ScriptId = scripts.FirstOrDefault(script => schedule.GetScriptPaths().Contains(script.FullPath, StringComparer.OrdinalIgnoreCase))?.Id.ToString() ?? string.Empty, Description = schedule.Description ?? string.Empty, Kind = schedule.Continuous ? "Continuous" : schedule.OneTime is not null ? "OneTime" : schedule.Cron is not null ? "Cron" : "Simple", CronExpression = schedule.Cron ?? string.Empty, TimeZone = schedule.TimeZoneString ?? string.Empty, Enabled = !schedule.Paused, DelaySeconds = schedule.Delay?.TotalSeconds ?? 0, OneTime = schedule.OneTime is null ? null : AdminGrpc.Timestamp(schedule.OneTime.Value), Folder = schedule.Folder ?? string.Empty, Environment = DefaultScheduleValue(schedule.Environment ?? string.Empty) ?? string.Empty, Credential = DefaultScheduleValue(schedule.Credential ?? string.Empty) ?? string.Empty, ComputerId = schedule.Computer ?? string.Empty, ComputerGroupId = schedule.ComputerGroup ?? string.Empty, Timeout = schedule.Timeout, Condition = schedule.Condition ?? string.Empty, RandomDelay = schedule.RandomDelay, RandomDelayMaximum = schedule.RandomDelayMaximum, ReadOnly = schedule.ReadOnly, ArchiveJobAfterCompletion = schedule.ArchiveJobAfterCompletion, SimpleFrequency = schedule.EveryDay ? "EveryDay" : schedule.DayOfWeek ? "SpecificDay" : schedule.EveryMonth ? "EveryMonth" : schedule.SpecificMonth ? "SpecificMonth" : "EveryHour", Minute = schedule.Minute, Hour = schedule.Hour, DayOfMonth = schedule.DayOfMonth, ScheduleDisplay = schedule.ScheduleString ?? string.Empty, Workflow = schedule.Workflow ?? string.Empty, ActionType = schedule.ScheduleActionType.ToString(), NextRun = schedule.NextExecution is null ? null : AdminGrpc.Timestamp(schedule.NextExecution.Value), LastRun = schedule.LastRun is null ? null : AdminGrpc.Timestamp(schedule.LastRun.Value) };
        // Converts the stored UTC time back into the schedule's zone, using the seven-digit format
        // that ApplyScheduleTiming also accepts, so the value can be sent back unchanged.
        if (schedule.OneTime is not null) output.OneTimeLocal = Instant.FromDateTimeUtc(DateTime.SpecifyKind(schedule.OneTime.Value, DateTimeKind.Utc)).InZone(ScheduleTimeZone(schedule.TimeZoneString)).LocalDateTime.ToDateTimeUnspecified().ToString("yyyy-MM-ddTHH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture);
        // Null lists are sent as empty repeated fields.
        output.ScriptPaths.Add(schedule.GetScriptPaths()); output.AvailableInBranches.Add(schedule.AvailableInBranch ?? new()); output.Days.Add(schedule.Day ?? []); output.Months.Add(schedule.Month ?? []); return output;
    }
    /// <summary>
    /// Scripts, AvailableInBranch, Day, Month and Parameters are copied into new collections, and
    /// each parameter into a new object, so editing the copy's collections leaves the original
    /// untouched. The other members are assigned directly.
    /// </summary>
    private static PowerShellUniversal.Schedule CopySchedule(PowerShellUniversal.Schedule item) => new()
    {
        Id = item.Id, Name = item.Name, Identity = item.Identity, AppToken = item.AppToken, Description = item.Description, Script = item.Script, Scripts = item.Scripts?.ToList(), Cron = item.Cron, TimeZoneString = item.TimeZoneString, Continuous = item.Continuous, Delay = item.Delay, OneTime = item.OneTime, NextExecution = item.NextExecution, Credential = item.Credential, Environment = item.Environment, Paused = item.Paused, Timeout = item.Timeout, Condition = item.Condition, RandomDelay = item.RandomDelay, RandomDelayMaximum = item.RandomDelayMaximum, ArchiveJobAfterCompletion = item.ArchiveJobAfterCompletion, Computer = item.Computer, ComputerGroup = item.ComputerGroup, ComputerGroupInvocationType = item.ComputerGroupInvocationType, ReadOnly = item.ReadOnly, OneWayOneTime = item.OneWayOneTime, AvailableInBranch = item.AvailableInBranch?.ToList(), Module = item.Module, Command = item.Command, EveryHour = item.EveryHour, Minute = item.Minute, EveryDay = item.EveryDay, Hour = item.Hour, DayOfWeek = item.DayOfWeek, Day = item.Day?.ToArray(), EveryMonth = item.EveryMonth, DayOfMonth = item.DayOfMonth, SpecificMonth = item.SpecificMonth, Month = item.Month?.ToArray(), Folder = item.Folder, LastRun = item.LastRun, Workflow = item.Workflow, ScheduleActionType = item.ScheduleActionType, SourceModule = item.SourceModule, SourceModuleBase = item.SourceModuleBase, Parameters = item.Parameters?.Select(parameter => new ScheduleParameter { Id = parameter.Id, Name = parameter.Name, Value = parameter.Value, Type = parameter.Type, Variable = parameter.Variable }).ToList()
    };
}
