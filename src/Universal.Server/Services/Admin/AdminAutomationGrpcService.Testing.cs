/*
 * Serves the script details view and the testing area of the admin automation gRPC service. Each
 * endpoint checks permissions with permissionHandler before it reads data. The testing endpoints
 * first call RequireTestingAsync, which also requires a schedule license. Script details are
 * assembled from the script's parameters (secret defaults are blanked), matching triggers, job
 * statistics when allowed, and command help. Test file and run listings run a counted, paged
 * database query, and file listings then add recent activity and a schedule for each row on the
 * returned page.
 */
using System.Linq;
using System.Security.Claims;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Humanizer;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Automation;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Models.Automation;
using PowerShellUniversal.Models.Testing;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using Universal.Server;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;
using Script = PowerShellUniversal.Script;
using Computer = PowerShellUniversal.Computer;
using ComputerGroup = PowerShellUniversal.ComputerGroup;
using ExecutionEnvironment = PowerShellUniversal.ExecutionEnvironment;
using Identity = PowerShellUniversal.Identity;
using Schedule = PowerShellUniversal.Schedule;
using Variable = PowerShellUniversal.Variable;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminAutomationGrpcService : AutomationService.AutomationServiceBase
{
    public override async Task<ScriptDetails> GetScriptDetails(GetScriptRequest request, ServerCallContext context)
    {
        var token = context.CancellationToken;
        token.ThrowIfCancellationRequested();
        // The id is parsed under the "script_id" label. A missing script returns NotFound before
        // any permission check runs.
        var model = await scriptService.Get(new LongRequest(AdminGrpc.ParseId(request.Id, "script_id")));
        var script = model ?? throw AdminGrpc.NotFound("Script");
        var scriptUser = context.GetHttpContext().User;
        // Read access is checked against the script's own resource string plus "/read", not
        // against a shared automation permission.
        if (!await permissionHandler.IsAuthorized(scriptUser, script.Resource + "/read"))
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));

        var details = new ScriptDetails
        {
            Script = Map(script, true),
            Licensed = licenseService?.IsLicensed() ?? false,
            CanReadJobs = await permissionHandler.IsAuthorized(scriptUser, "automation.jobs/read"),
            CanReadSchedules = await permissionHandler.IsAuthorized(scriptUser, "automation.schedules/read"),
            CanReadTriggers = await permissionHandler.IsAuthorized(scriptUser, "automation.triggers/read")
        };
        // Manual invocation is checked first, so a script that disables it never reaches the
        // execute permission call and always reports CanExecute false.
        details.Script.CanExecute = !script.DisableManualInvocation && await permissionHandler.IsAuthorized(scriptUser, script.Resource + "/execute");
        // A null parameter list is treated as empty, and every null string field becomes ""
        // because protobuf string fields cannot hold null.
        details.Parameters.Add((script.ScriptParameters ?? []).Select(parameter =>
        {
            var displayType = parameter.DisplayType;
            // Default values are replaced with "" for script-block and code display types and for
            // SecureString and PSCredential parameters, so these values never appear in the
            // response.
            var hidden = displayType is ParameterType.ScriptBlock or ParameterType.Code || parameter.Type is "System.Security.SecureString" or "System.Management.Automation.PSCredential";
            return new ScriptParameterDefinition
            {
                DisplayName = parameter.DisplayName ?? "",
                Name = parameter.Name ?? "",
                Type = parameter.Type ?? "",
                DefaultValue = hidden ? "" : parameter.DefaultValue ?? "",
                ParameterSet = parameter.ParameterSet ?? "",
                HelpText = parameter.HelpText ?? ""
            };
        }));

        if (details.CanReadTriggers)
        {
            // A trigger matches when any of its script paths equals this script's full path, or
            // when its TriggerScript is this script. Both comparisons ignore case.
            var triggers = (await database.Triggers.GetAsync()).Where(trigger => trigger.GetScriptPaths().Contains(script.FullPath, StringComparer.OrdinalIgnoreCase) || string.Equals(trigger.TriggerScript, script.FullPath, StringComparison.OrdinalIgnoreCase));
            foreach (var trigger in triggers)
            {
                // Cancellation is checked once per trigger added, so a long trigger list can still
                // stop early.
                token.ThrowIfCancellationRequested();
                details.Triggers.Add(new ScriptTriggerAssociation { Id = trigger.Id.ToString(), Name = trigger.Name ?? "", EventType = trigger.EventType.ToString() });
            }
        }

        // Statistics stay unset unless the server is licensed and the caller may read jobs.
        if (details.Licensed && details.CanReadJobs)
            details.Statistics = await GetScriptStatisticsAsync(script, token);
        if (!string.IsNullOrWhiteSpace(script.Module) && !string.IsNullOrWhiteSpace(script.Command))
        {
            // Help is only read for scripts that name both a module and a command. If the reader
            // is absent, an InvalidOperationException is thrown here instead of returning empty
            // help.
            var reader = helpReader ?? throw new InvalidOperationException("Command help reader is unavailable.");
            // Task.Run moves the synchronous help read off the request thread. The token only
            // stops the work if it has not started yet, and null help becomes "".
            details.CommandHelp = await Task.Run(() => reader.GetFullHelpText(script.Module, script.Command), token) ?? "";
        }
        token.ThrowIfCancellationRequested();
        return details;
    }

    /// <summary>
    /// Runs two separate metric queries and checks the token after each one. When a query returns
    /// null, its fields stay at protobuf defaults.
    /// </summary>
    private async Task<ScriptStatistics> GetScriptStatisticsAsync(Script script, CancellationToken token)
    {
        var result = new ScriptStatistics();
        var success = await database.Jobs.GetScriptSuccessMetricsAsync(script);
        token.ThrowIfCancellationRequested();
        if (success != null)
        {
            result.SuccessRate = success.SuccessRate;
            result.AverageExecutionMilliseconds = success.AverageExecutionTime.TotalMilliseconds;
        }
        var counts = await database.Jobs.GetScriptCountMetricsAsync(script);
        token.ThrowIfCancellationRequested();
        if (counts != null)
        {
            result.Environments.Add(counts.EnvironmentCounts);
            result.Users.Add(counts.IdentityCounts);
            result.Computers.Add(counts.ComputerCounts);
        }
        return result;
    }

    /// <summary>
    /// The checks run in a fixed order: cancellation, then the "automation.tests/" permission, then
    /// the license. An unauthorized caller gets PermissionDenied even when the server is
    /// unlicensed.
    /// </summary>
    private async Task RequireTestingAsync(string access, ServerCallContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        if (!await permissionHandler.IsAuthorized(context.GetHttpContext().User, "automation.tests/" + access))
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        if (!ScheduleLicensed(context)) throw new RpcException(new Status(StatusCode.FailedPrecondition, "LicenseRequired"));
    }

    public override async Task<TestingOptions> GetTestingOptions(TestingRequest request, ServerCallContext context)
    {
        await RequireTestingAsync("read", context);
        var result = new TestingOptions
        {
            CanExecute = await permissionHandler.IsAuthorized(context.GetHttpContext().User, "automation.tests/execute"),
            CanSchedule = await ScheduleAuthorizedAsync(context.GetHttpContext().User, "create") && await AdminConsoleEditability.CanEditAsync(configurationService, gitSyncService, gitSettingsService, nodeNameService, database),
            View = "Folder",
            PageSize = 20
        };
        // The defaults Folder and 20 are replaced with stored identity settings only for a real
        // identity (Id above zero) whose record exists.
        var user = await identityService.GetIdentityAsync();
        if (user != null && user.Id > 0)
        {
            var model = await database.GetTable<Identity>().GetAsync(user.Id);
            var settings = model == null ? null : identityService.GetIdentitySettings(model);
            result.View = settings?.TestListView ?? "Folder";
            result.PageSize = settings?.PageSize ?? 20;
        }
        // Sends the icon path for each fixed name, keyed by that name.
        foreach (var icon in new[] { "play-circle", "reload", "search", "file-text", "check-circle", "close-circle", "sync", "ordered-list", "folder", "unordered-list", "schedule", "experiment", "bars", "exclamation-circle", "eye-invisible", "vertical-left", "issues-close", "question-circle" })
            result.Icons[icon] = AdminMenuIcons.GetPath(icon);
        // Callers without execute permission get empty environment, credential and computer lists.
        if (!result.CanExecute) return result;
        // Null names are dropped by OfType<string>, and "Default" is always appended after the
        // enabled environments.
        result.Environments.Add(database.Get<ExecutionEnvironment>().Where(item => !item.Disabled).Select(item => item.Name).OfType<string>().Append("Default"));
        var roles = context.GetHttpContext().User.GetRoles().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A PSCredential variable that allows run-as is listed when it has no roles or shares a
        // role with the caller, ignoring case. For example, role "Admin" matches caller role
        // "admin".
        result.Credentials.Add(database.Get<Variable>().Where(item => item.Type == "PSCredential" && !item.DisableRunAsSupport && (item.Roles == null || !item.Roles.Any() || item.Roles.Any(roles.Contains))).Select(item => item.Name).OfType<string>());
        result.Computers.Add(database.Get<Computer>().Where(item => item.Type != ComputerType.ComputerOnly).Select(item => item.Name).OfType<string>());
        // Each computer group adds two choices. Group "Web" yields "Web (All)" and "Web (Any)".
        foreach (var group in database.Get<ComputerGroup>())
        {
            result.Computers.Add(group.Name + " (All)");
            result.Computers.Add(group.Name + " (Any)");
        }
        return result;
    }

    public override async Task<TestingOptions> SetTestingView(TestingRequest request, ServerCallContext context)
    {
        await RequireTestingAsync("read", context);
        // Only "List" and "Folder" are accepted. Anything else, including "", is rejected as
        // invalid.
        if (request.View is not ("List" or "Folder")) throw AdminGrpc.Invalid("Invalid test view.");
        var user = await identityService.GetIdentityAsync();
        if (user == null || user.Id <= 0) throw AdminGrpc.NotFound("Identity");
        await identityService.UpdateIdentitySettingsAsync(user.Id, settings => settings.TestListView = request.View);
        // The response carries only View. Other option fields stay at their defaults.
        return new TestingOptions { View = request.View };
    }

    public override async Task<TestingFiles> ListTestingFiles(TestingRequest request, ServerCallContext context)
    {
        await RequireTestingAsync("read", context);
        var (skip, take) = AdminGrpc.Page(request.Page);
        var result = await database.GetTable<TestFile>().QuerySingleAsync<TestingFiles>(async query =>
        {
            // The count is taken before Skip/Take, so the page info reflects the total number of
            // files.
            var count = await query.CountAsync(context.CancellationToken);
            var files = await query.OrderBy(file => file.Path).Skip(skip).Take(take).ToListAsync(context.CancellationToken);
            return new TestingFiles
            {
                Page = Page(count, skip, take),
                Items = { files.Select(file => new TestingFile { Path = file.Path ?? "" }) }
            };
        });
        var paths = result.Items.Select(file => file.Path).ToArray();
        // Activity is loaded only for paths on the current page, covering runs from the last 30
        // days.
        var activity = await database.GetTable<TestRun>().GetTestActivitySummariesAsync(paths, DateTime.UtcNow.AddDays(-30));
        var schedules = new List<Schedule>();
        // The general read permission gates all schedule loading. Test schedules then pass the
        // branch filter and a per-name read check before descriptions are set on the kept list.
        if (await ScheduleAuthorizedAsync(context.GetHttpContext().User, "read"))
        {
            var filter = ScheduleBranchFilter(context);
            var taskSchedules = await database.GetTable<Schedule>().WhereAsync(item => item.ScheduleActionType == ScheduleActionType.Test);
            foreach (var schedule in filter.Filter(taskSchedules.ToList()))
            {
                if (!await ScheduleAuthorizedAsync(context.GetHttpContext().User, "read", schedule.Name)) continue;
                schedules.Add(schedule);
            }
            context.GetHttpContext().RequestServices.GetRequiredService<IScheduleDescriptionService>().SetDescription(schedules);
        }
        var now = DateTime.UtcNow;
        foreach (var file in result.Items)
        {
            if (activity.TryGetValue(file.Path, out var item))
            {
                if (item.LastRun != null)
                {
                    file.LastRun = MapTestingRun(item.LastRun);
                    // EndTime is used unless it is default, in which case StartTime is used. If
                    // both are default, the text stays empty.
                    var time = item.LastRun.EndTime == default ? item.LastRun.StartTime : item.LastRun.EndTime;
                    file.LastRunTime = time == default ? "" : time.Humanize();
                }
                if (item.SuccessRate is double rate) file.SuccessRate = rate;
            }

            // A schedule qualifies if it targets this path (case-sensitive here, unlike the
            // trigger match). A one-time schedule also needs a future run, since a null
            // NextExecution compares false. Unpaused schedules sort first, then the earliest run,
            // with null last. Example: a paused schedule and an active one due in an hour, so the
            // active one wins.
            var schedule = schedules
                .Where(schedule => schedule.GetScriptPaths().Contains(file.Path) && (schedule.OneTime == null || schedule.NextExecution > now) && (schedule.Paused || schedule.Continuous || schedule.NextExecution > now))
                .OrderBy(schedule => schedule.Paused)
                .ThenBy(schedule => schedule.NextExecution ?? DateTime.MaxValue)
                .FirstOrDefault();
            if (schedule == null) continue;
            // A blank schedule name falls back to the cron expression, then to "".
            file.ScheduleName = !string.IsNullOrWhiteSpace(schedule.Name) ? schedule.Name : schedule.Cron ?? "";
            file.NextRun = schedule.NextExecution is DateTime nextRun ? AdminGrpc.Timestamp(nextRun) : null;
            file.Paused = schedule.Paused;
            file.Continuous = schedule.Continuous;
            // Relative next-run text is set only for a future run. For paused or continuous
            // schedules without one, it stays empty.
            if (schedule.NextExecution is DateTime next && next > now) file.NextRunTime = (next - now).Humanize();
        }
        return result;
    }

    public override async Task<TestingFiles> DiscoverTestingFiles(TestingRequest request, ServerCallContext context)
    {
        await RequireTestingAsync("read", context);
        // Discovery needs both read and execute access. The result is not paged and carries no
        // page info.
        await RequireTestingAsync("execute", context);
        var files = await context.GetHttpContext().RequestServices.GetRequiredService<ITestService>().DiscoverTestTagsAsync(context.CancellationToken);
        return new TestingFiles
        {
            Items = { files.Select(file => new TestingFile { Path = file.Path ?? "", Tags = { file.Tags } }) }
        };
    }

    public override async Task<TestingRuns> ListTestingRuns(TestingRequest request, ServerCallContext context)
    {
        await RequireTestingAsync("read", context);
        var (skip, take) = AdminGrpc.Page(request.Page);
        // The sort value is validated against fixed names before the query is built. An empty sort
        // falls back to StartTime ordering.
        if (request.Sort is not ("EndTime" or "Path" or "Total" or "ErrorCount" or "FailureCount" or "SkippedCount" or "IgnoredCount" or "")) throw AdminGrpc.Invalid("Invalid test result sort.");
        var descending = request.Descending;
        return await database.GetTable<TestRun>().QuerySingleAsync<TestingRuns>(async query =>
        {
            // The path filter is an exact match and is applied before counting, so the total
            // covers only that path.
            if (!string.IsNullOrWhiteSpace(request.Path)) query = query.Where(item => item.Path == request.Path);
            var count = await query.CountAsync(context.CancellationToken);
            query = request.Sort switch
            {
                "EndTime" => (descending ? query.OrderByDescending(item => item.EndTime) : query.OrderBy(item => item.EndTime)),
                "Path" => (descending ? query.OrderByDescending(item => item.Path) : query.OrderBy(item => item.Path)),
                "Total" => (descending ? query.OrderByDescending(item => item.Total) : query.OrderBy(item => item.Total)),
                "ErrorCount" => (descending ? query.OrderByDescending(item => item.ErrorCount) : query.OrderBy(item => item.ErrorCount)),
                "FailureCount" => (descending ? query.OrderByDescending(item => item.FailureCount) : query.OrderBy(item => item.FailureCount)),
                "SkippedCount" => (descending ? query.OrderByDescending(item => item.SkippedCount) : query.OrderBy(item => item.SkippedCount)),
                "IgnoredCount" => (descending ? query.OrderByDescending(item => item.IgnoredCount) : query.OrderBy(item => item.IgnoredCount)),
                _ => (descending ? query.OrderByDescending(item => item.StartTime) : query.OrderBy(item => item.StartTime))
            };
            var items = await query.Skip(skip).Take(take).ToListAsync(context.CancellationToken);
            var result = new TestingRuns { Page = Page(count, skip, take) };
            result.Items.Add(items.Select(MapTestingRun));
            return result;
        });
    }

    public override async Task<TestingRun> GetTestingRun(TestingRequest request, ServerCallContext context)
    {
        await RequireTestingAsync("read", context);
        // The id is parsed under the "id" label, and an unknown run returns NotFound.
        var testRun = await database.GetTable<TestRun>().GetAsync(AdminGrpc.ParseId(request.Id, "id"));
        var model = testRun ?? throw AdminGrpc.NotFound("TestRun");
        var result = MapTestingRun(model);
        // Suite details are loaded only when the run references a suite. Otherwise Suite stays
        // unset.
        if (model.TestSuiteId.HasValue)
        {
            var suite = await context.GetHttpContext().RequestServices.GetRequiredService<ITestService>().GetFullTestSuiteAsync(model);
            result.Suite = MapTestingSuite(suite);
        }
        return result;
    }
}
