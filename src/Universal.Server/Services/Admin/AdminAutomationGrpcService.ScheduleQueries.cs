/*
 * Answers the admin console's schedule queries for the automation gRPC service. It lists
 * schedules, turns a stored schedule into the admin message with flags for what the caller may do,
 * builds the option lists for the schedule editor, stores the caller's list or folder view, and
 * resolves the scripts, workflows and tests a schedule targets. Listing narrows schedules by
 * branch, by an optional script or workflow and by per-schedule read permission. It pages only
 * after those filters, then projects each item on the page. Lookups that resolve a target also
 * check the caller's permission, so a missing or forbidden target throws instead of being skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using NodaTime;
using PowerShellUniversal;
using PowerShellUniversal.Automation;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using PowerShellUniversal.Models.Testing;
using PowerShellUniversal.Models.Workflows;
using UniversalAutomation;
using Schedule = PowerShellUniversal.Schedule;
using AdminSchedule = Daldevel.PowerShellUniversal.Admin.V1.Schedule;
using Script = PowerShellUniversal.Script;
using Job = PowerShellUniversal.Job;
using Identity = PowerShellUniversal.Identity;
using Variable = PowerShellUniversal.Variable;
using Computer = PowerShellUniversal.Computer;
using ComputerGroup = PowerShellUniversal.ComputerGroup;
using ComputerType = PowerShellUniversal.ComputerType;
using ExecutionEnvironment = PowerShellUniversal.ExecutionEnvironment;
using ScheduleActionType = PowerShellUniversal.ScheduleActionType;
using Workflow = PowerShellUniversal.Models.Workflows.Workflow;
using TestFile = PowerShellUniversal.Models.Testing.TestFile;

namespace Universal.Server.Services.Admin;
internal sealed partial class AdminAutomationGrpcService : AutomationService.AutomationServiceBase
{
    /// <summary>
    /// Loads every script once, then resolves each distinct path, ignoring case, to its script by
    /// full path. It throws NotFound at the first unknown path. With requireExecute it also checks
    /// execute rights. For example, ["a.ps1", "A.PS1"] yields one script, and an empty sequence
    /// throws ScheduleScriptRequired.
    /// </summary>
    private async Task<Script[]> RequireScheduledScriptsAsync(IEnumerable<string> paths, ServerCallContext context, bool requireExecute = false)
    {
        var all = (await scriptService.GetAll()).ToArray();
        List<Script> selected = [];

        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var script = all.FirstOrDefault(item => string.Equals(item.FullPath, path, StringComparison.OrdinalIgnoreCase)) ?? throw AdminGrpc.NotFound("Script");
            // Adds the object returned by the permission check, not the script found in the list,
            // so every returned entry has passed that check.
            var authorized = await RequireScheduleScriptAsync(script.Id.ToString(CultureInfo.InvariantCulture), context);
            if (requireExecute) await RequireScheduleTargetExecuteAsync(authorized.Resource, context);
            selected.Add(authorized);
        }

        return selected.Count > 0 ? selected.ToArray() : throw AdminGrpc.Invalid("ScheduleScriptRequired");
    }

    private async Task<ListSchedulesResponse> ListScriptSchedulesAsync(ListSchedulesRequest request, ServerCallContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        // Resolving the optional script or workflow filter enforces the caller's permission on it,
        // so filtering by a forbidden target throws rather than returning an empty page.
        var script = string.IsNullOrWhiteSpace(request.ScriptId) ? null : await RequireScheduleScriptAsync(request.ScriptId, context);
        var workflow = string.IsNullOrWhiteSpace(request.WorkflowName) ? null : await RequireScheduleWorkflowAsync(request.WorkflowName, context);
        // The whole schedule table, with parameters, is loaded and filtered in memory. Script
        // paths match without regard to case, while workflow names must match exactly and the
        // action type must be Workflow. Sorting by name before paging keeps pages in a stable
        // order.
        var values = ScheduleBranchFilter(context).Filter(database.GetTable<Schedule>().Include(item => item.Parameters).ToList()).Where(item => script is null || item.GetScriptPaths().Contains(script.FullPath, StringComparer.OrdinalIgnoreCase)).Where(item => workflow is null || item.ScheduleActionType == ScheduleActionType.Workflow && item.Workflow == workflow.Name).OrderBy(item => item.Name).ToArray();
        List<Schedule> readable = [];
        // Read permission is checked for each schedule before paging, so the page total counts
        // only schedules the caller can read.
        foreach (var item in values)
            if (await ScheduleAuthorizedAsync(context.GetHttpContext().User, "read", item.Name)) readable.Add(item);
        var (skip, take) = AdminGrpc.Page(request.Page);
        var result = new ListSchedulesResponse { Page = Page(readable.Count, skip, take) };
        // Only the requested page is projected, because each projection reloads all scripts and
        // runs several permission checks.
        foreach (var item in readable.Skip(skip).Take(take))
            result.Schedules.Add(await ProjectScheduleAsync(item, context));

        return result;
    }

    /// <summary>
    /// Builds the admin message from a copy that has its description set, then adds permission
    /// flags, the last run and, on request, the run options with their parameters.
    /// </summary>
    private async Task<AdminSchedule> ProjectScheduleAsync(Schedule schedule, ServerCallContext context, bool includeParameters = false)
    {
        var scripts = (await scriptService.GetAll()).ToArray();
        var copy = CopySchedule(schedule);
        context.GetHttpContext().RequestServices.GetRequiredService<IScheduleDescriptionService>().SetDescription(new[] { copy });
        var result = Map(copy, scripts);
        var principal = context.GetHttpContext().User;
        var canEdit = await AdminConsoleEditability.CanEditAsync(configurationService, gitSyncService, gitSettingsService, nodeNameService, database);
        // Update needs the schedule not to be read-only, the console to be editable, a license and
        // update permission. Delete needs the same except the license.
        result.CanUpdate = !schedule.ReadOnly && canEdit && ScheduleLicensed(context) && await ScheduleAuthorizedAsync(principal, "update", schedule.Name);
        result.CanDelete = !schedule.ReadOnly && canEdit && await ScheduleAuthorizedAsync(principal, "delete", schedule.Name);
        // Manual execution is offered only for schedules that are neither one-time nor continuous.
        // The execute check is not tied to this schedule's name.
        result.CanExecute = ScheduleLicensed(context) && schedule.OneTime is null && !schedule.Continuous && await ScheduleAuthorizedAsync(principal, "execute");
        result.CanViewJobs = await permissionHandler.IsAuthorized(principal, "automation.jobs/read");
        // The last run is looked up only when the caller may read jobs, so it stays unset for
        // callers who cannot.
        if (result.CanViewJobs)
        {
            var latest = await database.GetTable<Job>().GetLastRunForScheduleAsync(schedule);
            context.CancellationToken.ThrowIfCancellationRequested();
            if (latest is not null) result.LastRun = AdminGrpc.Timestamp(latest.StartTime);
        }
        if (includeParameters && schedule.ScheduleActionType == ScheduleActionType.Script)
        {
            var paths = schedule.GetScriptPaths();
            // Parameter options are built only for single-script schedules; a schedule with
            // several script paths gets no RunOptions.
            if (paths is { Length: 1 })
            {
                // Throws if the scheduled script no longer exists or the caller may not read it.
                var script = (await RequireScheduledScriptsAsync(paths, context))[0];
                result.RunOptions = await scriptRuns.GetScheduleParameterOptionsAsync(script, schedule, [], [], "", context.CancellationToken);
            }
        }
        if (includeParameters && schedule.ScheduleActionType == ScheduleActionType.Workflow)
        {
            // A null workflow name is passed as an empty string to the lookup, which throws
            // NotFound or PermissionDenied when no readable workflow matches.
            var workflow = await RequireScheduleWorkflowAsync(schedule.Workflow ?? "", context);
            result.RunOptions = WorkflowParameterOptions(workflow, schedule, [], []);
        }

        return result;
    }

    public override async Task<ScheduleFormOptions> GetScheduleFormOptions(GetScheduleFormOptionsRequest request, ServerCallContext context)
    {
        var script = string.IsNullOrWhiteSpace(request.ScriptId) ? null : await RequireScheduleScriptAsync(request.ScriptId, context);
        var canCreate = await ScheduleAuthorizedAsync(context.GetHttpContext().User, "create");
        var canRead = await ScheduleAuthorizedAsync(context.GetHttpContext().User, "read");
        var canEdit = await AdminConsoleEditability.CanEditAsync(configurationService, gitSyncService, gitSettingsService, nodeNameService, database);
        var result = new ScheduleFormOptions
        {
            CanCreate = canCreate,
            CanEditConsole = canEdit,
            GitEnabled = gitSyncService.IsEnabled,
            Licensed = ScheduleLicensed(context)
        };
        // A caller who can neither read nor create schedules gets only the capability flags and no
        // option lists.
        if (!canRead && !canCreate) return result;
        var identity = await identityService.GetIdentityAsync();
        // The saved view preference is read only for an identity with a positive id. If the stored
        // identity or its setting is missing, the view falls back to "Folder".
        if (identity?.Id > 0)
        {
            var current = await database.GetTable<Identity>().GetAsync(identity.Id);
            result.ViewType = current is null ? "Folder" : identityService.GetIdentitySettings(current)?.SchedulesListView ?? "Folder";
        }
        result.DefaultTimeZone = DateTimeZoneProviders.Tzdb.GetSystemDefault().Id;
        // With a script, its parameter options come from the script. Without one, the options
        // start empty and are filled with variables below.
        result.RunOptions = script is null ? new JobRunOptions() : await scriptRuns.GetScheduleParameterOptionsAsync(script, null, [], [], "", context.CancellationToken);
        var roles = context.GetHttpContext().User.GetRoles().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Offers secret string variables that have a vault and that the caller may see. A variable
        // is visible when it has no roles or shares at least one role with the caller, compared
        // without regard to case.
        result.StringSecrets.Add(database.Get<Variable>().Where(item => item.Secret && item.Type == typeof(string).FullName && !string.IsNullOrWhiteSpace(item.Vault) && (item.Roles is null || !item.Roles.Any() || item.Roles.Any(roles.Contains))).Select(item => item.Name).OfType<string>().Order());
        if (script is null)
        {
            foreach (var variable in database.Get<Variable>().Where(item => item.Roles is null || !item.Roles.Any() || item.Roles.Any(roles.Contains)))
            {
                result.RunOptions.Variables.Add(new ResourceRef { Id = variable.Id.ToString(), Name = variable.Name ?? "" });
                // Credential variables become run-as choices unless run-as support is turned off
                // for them.
                if (variable.Type == "PSCredential" && !variable.DisableRunAsSupport) result.RunOptions.Credentials.Add(variable.Name ?? "");
            }
        }
        var scriptFilter = ScheduleBranchFilter(context);
        // Scripts are narrowed to the current branch first and then to those the caller may read.
        foreach (var script_ in scriptFilter.Filter(await scriptService.GetAll()).OrderBy(item => item.FullPath))
            if (await permissionHandler.IsAuthorized(context.GetHttpContext().User, $"{script_.Resource}/read")) result.Scripts.Add(new ResourceRef { Id = script_.Id.ToString(), Name = script_.FullPath ?? "" });
        // Workflows need read rights on the resource plus their own read permission when one is
        // set.
        foreach (var workflow in database.Get<Workflow>().OrderBy(item => item.Name))
            if (await ScheduleWorkloadAuthorizedAsync(workflow.Resource, workflow.ReadPermission, context)) result.Workflows.Add(workflow.Name);
        if (await permissionHandler.IsAuthorized(context.GetHttpContext().User, "automation.tests/read"))
            result.TestPaths.Add(database.Get<TestFile>().Select(item => item.Path).OfType<string>().Where(path => !string.IsNullOrWhiteSpace(path)).Order());
        result.TimeZones.Add(DateTimeZoneProviders.Tzdb.Ids);
        // "Default" is appended after the enabled environments, so it is always offered.
        result.Environments.Add(database.Get<ExecutionEnvironment>().Where(item => !item.Disabled).Select(item => item.Name).OfType<string>().Append("Default"));
        // Copies the credential names already gathered in RunOptions, either from the script's
        // options or from the variable loop above.
        result.Credentials.Add(result.RunOptions.Credentials);
        // Only PowerShell remoting computers are listed. Each computer group then adds two
        // entries, "Name (All)" and "Name (Any)".
        result.Computers.Add(database.Get<Computer>().Where(item => item.Type == ComputerType.PsRemoting).Select(item => item.Name).OfType<string>());
        foreach (var group in database.Get<ComputerGroup>())
        {
            result.Computers.Add($"{group.Name} (All)");
            result.Computers.Add($"{group.Name} (Any)");
        }
        // Folders come only from schedules the caller may read and are deduplicated without regard
        // to case.
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var schedule in await scheduleService.GetAll())
            if (!string.IsNullOrWhiteSpace(schedule.Folder) && await ScheduleAuthorizedAsync(context.GetHttpContext().User, "read", schedule.Name)) folders.Add(schedule.Folder);
        result.Folders.Add(folders.Order());
        if (gitSyncService.IsEnabled) result.Branches.Add(gitService.GetBranches(false).Select(branch => branch.Name));
        return result;
    }

    /// <summary>
    /// Requires an authenticated caller whose identity has a positive id, and a view of exactly
    /// "List" or "Folder" (case-sensitive). The stored value is what GetScheduleFormOptions later
    /// reads back as ViewType.
    /// </summary>
    public override async Task<ScheduleViewPreference> SetScheduleView(SetScheduleViewRequest request, ServerCallContext context)
    {
        if (context.GetHttpContext().User.Identity?.IsAuthenticated != true) throw new RpcException(new Grpc.Core.Status(StatusCode.Unauthenticated, "Unauthenticated"));
        if (request.ViewType is not ("List" or "Folder")) throw AdminGrpc.Invalid("ScheduleInvalidView");
        var identity = await identityService.GetIdentityAsync();
        if (identity is null || identity.Id <= 0) throw AdminGrpc.NotFound("Identity");
        context.CancellationToken.ThrowIfCancellationRequested();
        await identityService.UpdateIdentitySettingsAsync(identity.Id, settings => settings.SchedulesListView = request.ViewType);
        return new ScheduleViewPreference { ViewType = request.ViewType };
    }

    /// <summary>
    /// Both checks must pass. The second is skipped when the workload sets no extra read
    /// permission.
    /// </summary>
    private async Task<bool> ScheduleWorkloadAuthorizedAsync(string resource, string readPermission, ServerCallContext context)
    {
        var authorized = await permissionHandler.IsAuthorized(context.GetHttpContext().User, $"{resource}/read");
        return authorized && (string.IsNullOrWhiteSpace(readPermission) || await permissionHandler.IsAuthorized(context.GetHttpContext().User, readPermission));
    }

    private async Task<Workflow> RequireScheduleWorkflowAsync(string name, ServerCallContext context)
    {
        // The database lookup matches the name exactly. An unknown workflow throws NotFound, and a
        // forbidden one throws PermissionDenied.
        var workflow = await database.GetTable<Workflow>().FirstOrDefaultAsync(item => item.Name == name) ?? throw AdminGrpc.NotFound("Workflow");
        if (!await ScheduleWorkloadAuthorizedAsync(workflow.Resource, workflow.ReadPermission, context)) throw new RpcException(new Grpc.Core.Status(StatusCode.PermissionDenied, "PermissionDenied"));
        return workflow;
    }

    private async Task RequireScheduleTestAsync(IReadOnlyList<string> paths, ServerCallContext context)
    {
        if (!await permissionHandler.IsAuthorized(context.GetHttpContext().User, "automation.tests/read")) throw new RpcException(new Grpc.Core.Status(StatusCode.PermissionDenied, "PermissionDenied"));
        // Exactly one path is accepted, and it must equal a stored test file's path.
        if (paths.Count != 1 || !database.Get<TestFile>().Any(item => item.Path == paths[0])) throw AdminGrpc.Invalid("ScheduleTestRequired");
    }

    /// <summary>
    /// Presents each named workflow parameter as a string field. The value is taken in this order:
    /// the supplied value when the name is marked changed, then the schedule's stored value, then
    /// the definition's default, then "". For a new schedule, every supplied name counts as
    /// changed. For example, with default "dev", stored "prod" and supplied "test" not marked
    /// changed, the value is "prod".
    /// </summary>
    private static JobRunOptions WorkflowParameterOptions(Workflow workflow, Schedule existing, IEnumerable<JobRunParameterValue> supplied, IEnumerable<string> changedNames)
    {
        var supplied_ = supplied.ToArray();
        var changed = changedNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (existing is null) changed.UnionWith(supplied_.Select(item => item.Name));
        var result = new JobRunOptions();
        foreach (var definition in workflow.WorkflowParameters?.Where(item => !string.IsNullOrWhiteSpace(item.Name)) ?? [])
        {
            var current = existing?.Parameters?.FirstOrDefault(item => item.Name == definition.Name);
            var supplied_value = changed.Contains(definition.Name) ? supplied_.FirstOrDefault(item => item.Name == definition.Name) : null;
            // Workflow parameters accept only literal values, so a supplied variable reference is
            // rejected.
            if (supplied_value?.IsVariable == true) throw AdminGrpc.Invalid("ScheduleInvalidFields");
            result.Parameters.Add(new JobRunParameter
            {
                Name = definition.Name,
                DisplayName = definition.Name,
                Help = definition.HelpText ?? "",
                Mandatory = definition.Required,
                Type = typeof(string).FullName,
                DisplayType = "String",
                Value = supplied_value?.Value ?? current?.StringValue ?? definition.DefaultValue ?? ""
            });
        }
        // Rejects a changed name that matches no defined parameter, and supplied names that repeat
        // when case is ignored. For example, supplying both "env" and "ENV" throws
        // job.invalid_parameter.
        if (changed.Any(name => result.Parameters.All(item => item.Name != name)) || supplied_.Select(item => item.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != supplied_.Length)
            throw AdminGrpc.Invalid("job.invalid_parameter");

        return result;
    }
}
