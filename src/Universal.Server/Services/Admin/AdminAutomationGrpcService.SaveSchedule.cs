/*
 * Creates or partially updates a script, workflow or test schedule from an admin gRPC request.
 * Guards for editability, permission, license, read-only state and revision run first, before the
 * request is turned into a model. For an update, the model starts from CopySchedule(existing), and
 * only the fields that ShouldUpdate selects from the update mask are overwritten. The
 * action-specific target is resolved next, timing fields are merged and applied together, and then
 * environment, credential, computer and parameters are checked. The result from scheduleService is
 * passed to ProjectScheduleAsync to build the response.
 */
using System.Linq.Expressions;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Newtonsoft.Json;
using PowerShellUniversal.Models;
using PowerShellUniversal.Models.Workflows;
using PowerShellUniversal.Platform;
using pshost = PowerShellUniversal;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminAutomationGrpcService : AutomationService.AutomationServiceBase
{
    /// <summary>
    /// Builds the schedule model field by field in a fixed order, throwing AdminGrpc.Invalid at the
    /// first check that fails, and saves only after every check has passed.
    /// </summary>
    private async Task<Schedule> SaveScriptScheduleAsync(SaveScheduleRequest request, ServerCallContext context)
    {
        // A missing Schedule and a missing Resource both produce the same "ScheduleRequired"
        // error.
        var hub = request.Schedule ?? throw AdminGrpc.Invalid("ScheduleRequired");
        if (hub.Resource is null) throw AdminGrpc.Invalid("ScheduleRequired");
        // Cancellation is tested once here, before any awaited work; the later checks receive the
        // context.
        context.CancellationToken.ThrowIfCancellationRequested();
        await EnsureEditableAsync();
        // An id of 0 means create, so existing stays null; any other id is loaded through
        // RequireScheduleAsync.
        var id = ParseOptionalId(hub.Resource.Id);
        var existing = id == 0 ? null : await RequireScheduleAsync(hub.Resource.Id, "update", context);
        // On create, existing?.Name is null here, so the new name is checked again after it is
        // assigned.
        await RequireSchedulePermissionAsync(existing is null ? "create" : "update", context, existing?.Name);
        RequireScheduleLicense(context);
        // A read-only schedule rejects every save, whatever the update mask contains.
        if (existing?.ReadOnly == true) throw AdminGrpc.Invalid("ScheduleReadOnly");
        // Updates must carry an expected revision; creates pass Revision(null) to CheckRevision.
        if (existing is not null && string.IsNullOrWhiteSpace(request.ExpectedRevision))
            throw AdminGrpc.Invalid("ScheduleRevisionRequired");
        CheckRevision(request.ExpectedRevision, Revision(existing));
        EnsureUpdateMask(existing, request.UpdateMask);
        // This validates the request-level ScriptId, which is separate from hub.ScriptId used
        // further down.
        if (!string.IsNullOrWhiteSpace(request.ScriptId))
            await RequireScheduleScriptAsync(request.ScriptId, context);

        // An empty action type keeps the existing type, or Script for a new schedule; the switch
        // is case-sensitive, so "workflow" fails while "Workflow" maps to Workflow.
        var actionType = string.IsNullOrWhiteSpace(hub.ActionType)
            ? existing?.ScheduleActionType ?? pshost.ScheduleActionType.Script
            : hub.ActionType switch
            {
                "Script" => pshost.ScheduleActionType.Script,
                "Workflow" => pshost.ScheduleActionType.Workflow,
                "Test" => pshost.ScheduleActionType.Test,
                _ => throw AdminGrpc.Invalid("ScheduleInvalidFields")
            };
        // An update cannot change the action type, even to a valid value.
        if (existing is not null && actionType != existing.ScheduleActionType)
            throw AdminGrpc.Invalid("ScheduleInvalidFields");
        // A new schedule starts with only its action type set; every other field comes from the
        // mask checks that follow.
        var model = existing is null ? new pshost.Schedule { ScheduleActionType = actionType } : CopySchedule(existing);
        if (ShouldUpdate(existing, request.UpdateMask, "resource.name")) model.Name = hub.Resource.Name;
        // A rename is checked again against the new name, so the caller needs permission on both
        // the old and the new name.
        if (existing is null || model.Name != existing.Name)
            await RequireSchedulePermissionAsync(existing is null ? "create" : "update", context, model.Name);
        if (ShouldUpdate(existing, request.UpdateMask, "description")) model.Description = hub.Description;
        if (ShouldUpdate(existing, request.UpdateMask, "folder")) model.Folder = EmptyScheduleValue(hub.Folder);
        if (ShouldUpdate(existing, request.UpdateMask, "available_in_branches")) model.AvailableInBranch = hub.AvailableInBranches.ToList();
        // When both are masked, non-empty script_paths take priority over script_id; one path goes
        // to Script and several go to Scripts, never both, e.g. ["a.ps1"] gives Script "a.ps1" and
        // Scripts null.
        if (ShouldUpdate(existing, request.UpdateMask, "script_paths") && hub.ScriptPaths.Count > 0)
        {
            model.Script = hub.ScriptPaths.Count == 1 ? hub.ScriptPaths[0] : null;
            model.Scripts = hub.ScriptPaths.Count > 1 ? hub.ScriptPaths.ToList() : null;
        }
        else if (ShouldUpdate(existing, request.UpdateMask, "script_id") && !string.IsNullOrWhiteSpace(hub.ScriptId))
        {
            // script_id is resolved to its script record, and that record's FullPath is stored as
            // the single script.
            model.Script = (await RequireScheduleScriptAsync(hub.ScriptId, context)).FullPath;
            model.Scripts = null;
        }
        if (ShouldUpdate(existing, request.UpdateMask, "workflow")) model.Workflow = EmptyScheduleValue(hub.Workflow);
        // scripts stays empty for workflow and test schedules; the multi-script parameter checks
        // below rely on its length.
        pshost.Script[] scripts = [];
        PowerShellUniversal.Models.Workflows.Workflow? workflow = null;
        if (model.ScheduleActionType == pshost.ScheduleActionType.Script)
        {
            // Each script path is resolved, and when script_paths is masked the stored paths are
            // replaced by the resolved FullPath values.
            scripts = await RequireScheduledScriptsAsync(model.GetScriptPaths(), context, true);
            if (ShouldUpdate(existing, request.UpdateMask, "script_paths"))
            {
                model.Script = scripts.Length == 1 ? scripts[0].FullPath : null;
                model.Scripts = scripts.Length > 1 ? scripts.Select(item => item.FullPath ?? "").ToList() : null;
            }
            model.Workflow = null;
        }
        else if (model.ScheduleActionType == pshost.ScheduleActionType.Workflow)
        {
            // A null workflow name is passed as "" so the lookup always receives a string; the
            // target must also allow execution.
            workflow = await RequireScheduleWorkflowAsync(model.Workflow ?? "", context);
            await RequireScheduleTargetExecuteAsync(workflow.Resource, context);
            model.Script = null;
            model.Scripts = null;
        }
        else
        {
            // Test schedules keep their script paths, but those paths go through the test check
            // instead of script resolution.
            await RequireScheduleTestAsync(model.GetScriptPaths(), context);
            model.Workflow = null;
        }
        if (ShouldUpdate(existing, request.UpdateMask, "time_zone")) model.TimeZoneString = EmptyScheduleValue(hub.TimeZone);
        // The request uses Enabled, while the model stores Paused as its inverse.
        if (ShouldUpdate(existing, request.UpdateMask, "enabled")) model.Paused = !hub.Enabled;
        if (ShouldUpdate(existing, request.UpdateMask, "archive_job_after_completion")) model.ArchiveJobAfterCompletion = hub.ArchiveJobAfterCompletion;
        if (ShouldUpdate(existing, request.UpdateMask, "environment")) model.Environment = DefaultScheduleValue(hub.Environment);
        if (ShouldUpdate(existing, request.UpdateMask, "credential")) model.Credential = DefaultScheduleValue(hub.Credential);
        if (ShouldUpdate(existing, request.UpdateMask, "computer_id")) model.Computer = EmptyScheduleValue(hub.ComputerId);
        if (ShouldUpdate(existing, request.UpdateMask, "computer_group_id")) model.ComputerGroup = EmptyScheduleValue(hub.ComputerGroupId);
        if (ShouldUpdate(existing, request.UpdateMask, "timeout")) model.Timeout = hub.Timeout;
        if (ShouldUpdate(existing, request.UpdateMask, "condition")) model.Condition = EmptyScheduleValue(hub.Condition);
        if (ShouldUpdate(existing, request.UpdateMask, "random_delay")) model.RandomDelay = hub.RandomDelay;
        if (ShouldUpdate(existing, request.UpdateMask, "random_delay_maximum")) model.RandomDelayMaximum = hub.RandomDelayMaximum;
        // This branch is taken only for updates with no timing field in the mask; time_zone counts
        // as a timing field only when the existing schedule has a OneTime value, and creates
        // always take the else branch.
        if (existing is not null && !ShouldUpdate(existing, request.UpdateMask, "kind") && !ShouldUpdate(existing, request.UpdateMask, "cron_expression") &&
            !ShouldUpdate(existing, request.UpdateMask, "delay_seconds") && !ShouldUpdate(existing, request.UpdateMask, "one_time_local") && !ShouldUpdate(existing, request.UpdateMask, "simple_frequency") &&
            !ShouldUpdate(existing, request.UpdateMask, "minute") && !ShouldUpdate(existing, request.UpdateMask, "hour") && !ShouldUpdate(existing, request.UpdateMask, "day_of_month") &&
            !ShouldUpdate(existing, request.UpdateMask, "days") && !ShouldUpdate(existing, request.UpdateMask, "months") && (existing?.OneTime is null || !ShouldUpdate(existing, request.UpdateMask, "time_zone")))
        {
            // No schedule timing fields in the canonical update mask; reuse existing timing values.
        }
        else
        {
            // For a create the whole request schedule is cloned; for an update the existing timing
            // is mapped back to request form, so ApplyScheduleTiming always receives a complete
            // set of values.
            var current = existing is null ? hub.Clone() : MapScriptSchedule(existing, []);
            if (ShouldUpdate(existing, request.UpdateMask, "kind")) current.Kind = hub.Kind;
            if (ShouldUpdate(existing, request.UpdateMask, "cron_expression")) current.CronExpression = hub.CronExpression;
            if (ShouldUpdate(existing, request.UpdateMask, "delay_seconds")) current.DelaySeconds = hub.DelaySeconds;
            if (ShouldUpdate(existing, request.UpdateMask, "one_time_local")) current.OneTimeLocal = hub.OneTimeLocal;
            if (ShouldUpdate(existing, request.UpdateMask, "simple_frequency"))
            {
                current.SimpleFrequency = hub.SimpleFrequency;
                // Switching to a simple frequency raises a DayOfMonth below 1 to 1, e.g. 0 becomes
                // 1; a masked day_of_month then overrides that value.
                if (current.DayOfMonth < 1) current.DayOfMonth = 1;
            }
            if (ShouldUpdate(existing, request.UpdateMask, "minute")) current.Minute = hub.Minute;
            if (ShouldUpdate(existing, request.UpdateMask, "hour")) current.Hour = hub.Hour;
            if (ShouldUpdate(existing, request.UpdateMask, "day_of_month")) current.DayOfMonth = hub.DayOfMonth;
            // Days and Months are replaced rather than appended, so an empty request list clears
            // them.
            if (ShouldUpdate(existing, request.UpdateMask, "days")) { current.Days.Clear(); current.Days.Add(hub.Days); }
            if (ShouldUpdate(existing, request.UpdateMask, "months")) { current.Months.Clear(); current.Months.Add(hub.Months); }
            ApplyScheduleTiming(model, current);
        }
        // These are defaulted again whether or not they are masked, so copied values get the same
        // normalisation; null is passed as "".
        model.Environment = DefaultScheduleValue(model.Environment ?? "");
        model.Credential = DefaultScheduleValue(model.Credential ?? "");

        // Validation runs only after every field, timing included, has been set.
        ValidateScriptSchedule(model, existing, context);
        // The environment must match an existing ExecutionEnvironment name exactly, and is checked
        // only when it is in the mask.
        if (ShouldUpdate(existing, request.UpdateMask, "environment") && model.Environment is not null &&
            !database.Get<pshost.ExecutionEnvironment>().Any(item => item.Name == model.Environment))
            throw AdminGrpc.Invalid("ScheduleInvalidEnvironment");
        // The credential must name a variable whose type is "PSCredential".
        if (ShouldUpdate(existing, request.UpdateMask, "credential") && model.Credential is not null &&
            !database.Get<pshost.Variable>().Where(item => item.Type == "PSCredential").Any(item => item.Name == model.Credential))
            throw AdminGrpc.Invalid("ScheduleInvalidCredential");
        if (ShouldUpdate(existing, request.UpdateMask, "computer_id") && model.Computer is not null && !ValidScheduleComputer(model.Computer))
            throw AdminGrpc.Invalid("ScheduleInvalidComputer");
        // Parameters are handled on every create, but on an update only when "parameters" is
        // masked.
        if (ShouldUpdate(existing, request.UpdateMask, "parameters") || existing is null)
        {
            if (workflow is not null)
            {
                // Workflow parameters are built from the run options, and any mandatory parameter
                // with an empty value rejects the save.
                var options = WorkflowParameterOptions(workflow, existing, hub.RunOptions?.Parameters.Select(parameter => new JobRunParameterValue { Name = parameter.Name, Value = parameter.Value, IsVariable = parameter.IsVariable }) ?? [], request.ChangedParameterNames);
                if (options.Parameters.Any(parameter => parameter.Mandatory && string.IsNullOrWhiteSpace(parameter.Value))) throw AdminGrpc.Invalid("job.required_parameter");
                // Only parameters named in ChangedParameterNames are written, each as a plain
                // string with Variable set to false; parameters not named keep their stored
                // values.
                var changed = request.ChangedParameterNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var parameter in options.Parameters.Where(parameter => changed.Contains(parameter.Name)))
                {
                    model.Parameters ??= [];
                    var item = model.Parameters.FirstOrDefault(item => item.Name == parameter.Name);
                    if (item is null) { item = new pshost.ScheduleParameter { Name = parameter.Name }; model.Parameters.Add(item); }
                    item.Type = typeof(string).FullName;
                    item.Variable = false;
                    item.StringValue = parameter.Value;
                }
            }
            else if (model.ScheduleActionType == pshost.ScheduleActionType.Test)
            {
                // Test schedules accept no parameters at all.
                if ((hub.RunOptions?.Parameters.Count ?? 0) > 0 || request.ChangedParameterNames.Count > 0) throw AdminGrpc.Invalid("ScheduleInvalidFields");
            }
            else if (scripts.Length > 1)
            {
                // A schedule with several scripts cannot take parameters, and it rejects an update
                // whose existing schedule already has some.
                if ((hub.RunOptions?.Parameters.Count ?? 0) > 0 || request.ChangedParameterNames.Count > 0)
                    throw AdminGrpc.Invalid("ScheduleSingleScriptParameters");
                if ((existing?.Parameters?.Count ?? 0) > 0)
                    throw AdminGrpc.Invalid("ScheduleParametersWouldBeLost");
            }
            else if (hub.RunOptions is not null)
                model.Parameters = await scriptRuns.MergeScheduleParametersAsync(scripts[0], existing, hub.RunOptions.Parameters.Select(parameter => new JobRunParameterValue { Name = parameter.Name, Value = parameter.Value, Variable = parameter.Variable, IsVariable = parameter.IsVariable }), request.ChangedParameterNames, hub.RunOptions.ParameterSet, context.CancellationToken, false);
            else if (hub.Parameters.Count > 0)
            {
                // When run options are absent, the plain key/value map replaces the whole list, so
                // it is refused if any existing parameter is a variable or is not a string.
                if (existing?.Parameters?.Any(item => item.Variable || item.Type != typeof(string).FullName) == true)
                    throw AdminGrpc.Invalid("ScheduleTypedParametersRequired");
                model.Parameters = hub.Parameters.Select(item => new pshost.ScheduleParameter { Name = item.Key, StringValue = item.Value, Type = typeof(string).FullName }).ToList();
            }
        }
        // This covers updates where "parameters" is unmasked but the copied model still holds
        // parameters alongside several scripts.
        if (scripts.Length > 1 && model.Parameters?.Count > 0)
            throw AdminGrpc.Invalid("ScheduleParametersWouldBeLost");
        // The current identity's name is recorded on every save, both create and update.
        var identity = await identityService.GetIdentityAsync();
        model.Identity = identity.Name;
        // Create and update go to separate service calls, chosen by whether an existing schedule
        // was loaded.
        var saved = existing is null ? await scheduleService.CreateAsync(model) : await scheduleService.UpdateAsync(model);
        return await ProjectScheduleAsync(saved, context, true);
    }
}
