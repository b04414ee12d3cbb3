/*
 * Validates configuration paths against the repository directory, gates admin calls on file
 * permissions, license, editability and change tracking, and maps change-tracker data into gRPC
 * messages. It also builds the home dashboard, long-polls unviewed notification counts and pages
 * notifications. The dashboard holds 24 hourly job and session buckets, resource counts, health
 * checks and recent notifications, each shown only when the caller holds the matching permission.
 * Request-scoped services such as the change tracker, configuration service and computer service
 * are resolved from the HTTP context's RequestServices on every call. Failures surface as
 * RpcException or as errors built by AdminGrpc.Invalid.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Humanizer;
using PowerShellUniversal;
using PowerShellUniversal.Dtos;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using PowerShellUniversal.Security;
using PowerShellUniversal.Services;
using PowerShellUniversal.Utilities;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;
using UniversalAutomation.Services;
using ConfigurationChangeGroup = Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChangeGroup;
using ConfigurationChangeRecord = Daldevel.PowerShellUniversal.Admin.V1.ConfigurationChangeRecord;
using Notification = PowerShellUniversal.Notification;
using Computer = PowerShellUniversal.Computer;
using Endpoint = PowerShellUniversal.Endpoint;
using HealthCheck = PowerShellUniversal.HealthCheck;
using Job = PowerShellUniversal.Job;
using PortalPage = PowerShellUniversal.PortalPage;
using Schedule = PowerShellUniversal.Schedule;
using Script = PowerShellUniversal.Script;
using Terminal = PowerShellUniversal.Terminal;
using Trigger = PowerShellUniversal.Trigger;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminConsoleGrpcService : ConsoleService.ConsoleServiceBase
{
    /// <summary>
    /// Marks one pending change group as ignored and returns the full refreshed change snapshot
    /// from MapConfigurationChangesAsync, not just the affected group.
    /// </summary>
    public override async Task<ConfigurationChanges> IgnoreConfigurationChangeGroup(
        ConfigurationChangeGroupRequest request,
        ServerCallContext context)
    {
        // The checks run in this order, so a caller without files update permission gets
        // PermissionDenied even when the server is unlicensed or change tracking is off.
        await RequireFilesAccessAsync("update", context);
        RequireLicense();
        RequireChangeTracking();

        if (string.IsNullOrWhiteSpace(request.Key))
        {
            throw AdminGrpc.Invalid("Key.Required");
        }

        await ChangeTracker(context).IgnoreGroupAsync(request.Key, context.CancellationToken);
        return await MapConfigurationChangesAsync(context);
    }

    /// <summary>
    /// Turns a client path into a relative path that uses the platform separator. For example,
    /// "scripts/a.ps1" becomes "scripts\a.ps1" on Windows. A blank value returns "" only when
    /// allowEmpty is set and is rejected otherwise.
    /// </summary>
    internal static string ConfigurationPath(string value, bool allowEmpty = false)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            if (allowEmpty)
            {
                return "";
            }

            throw AdminGrpc.Invalid("ConfigurationPathInvalid");
        }

        // Both the raw and the URL-decoded form must pass. "%2e%2e/x" has no ".." segment as
        // written, but it decodes to "../x" and is rejected.
        if (!IsSafeRelativePath(value) || !IsSafeRelativePath(Uri.UnescapeDataString(value)))
        {
            throw AdminGrpc.Invalid("ConfigurationPathInvalid");
        }

        // Both '/' and '\' are treated as separators, so mixed input such as "a\b/c" becomes three
        // segments joined with the platform separator.
        return string.Join(Path.DirectorySeparatorChar, value.Split('/', '\\'));
    }

    private static bool IsSafeRelativePath(string value)
    {
        // Rejects NUL characters, invalid path characters, leading separators and rooted paths. On
        // Windows any colon is also rejected, which blocks drive-qualified forms such as "C:x".
        if (value.Contains('\0') ||
            value.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ||
            value.StartsWith('/') ||
            value.StartsWith('\\') ||
            Path.IsPathRooted(value) ||
            (OperatingSystem.IsWindows() && value.Contains(':')))
        {
            return false;
        }

        // Every segment must be non-blank and neither "." nor "..". So "a//b" fails on its empty
        // segment and "a/./b" fails on its ".".
        return value.Split('/', '\\').All(segment =>
            !string.IsNullOrWhiteSpace(segment) && segment != "." && segment != "..");
    }

    private static bool IsPowerShellFile(string path)
    {
        // The check is case-insensitive and needs the exact ending, so "A.PS1" matches but
        // "a.ps1xml" does not.
        return path.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".psm1", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".psd1", StringComparison.OrdinalIgnoreCase);
    }

    private static string EncodeValidatedPath(string fullPath)
    {
        // Percent-encodes the whole path, separators included, so '/' becomes "%2F" and the result
        // is a single URI segment.
        return Uri.EscapeDataString(fullPath);
    }

    /// <summary>
    /// Validates twice: first the relative input as given, then the full path produced by combining
    /// it with the repository directory. The resolved path from the second check is returned.
    /// </summary>
    private string ValidateConfigurationFilePath(string relativePath)
    {
        ValidateRepositoryPath(relativePath);

        string diskPath;
        try
        {
            // ValidateRepositoryPath accepts an empty value as the repository root. This extra
            // check keeps the root itself from being accepted as a file path.
            if (string.IsNullOrWhiteSpace(relativePath))
                throw new ArgumentException("A configuration path is required.", nameof(relativePath));
            diskPath = Path.GetFullPath(Path.Combine(_configurationService.RepositoryDirectory, relativePath));
        }
        catch (ArgumentException)
        {
            throw AdminGrpc.Invalid("ConfigurationPathInvalid");
        }

        return ValidateRepositoryPath(diskPath);
    }

    private string ValidateRepositoryPath(string relativePath)
    {
        // A null or empty value resolves the repository root ("."). A whitespace-only value is
        // passed on unchanged.
        var pathToResolve = string.IsNullOrEmpty(relativePath) ? "." : relativePath;
        // A false result and a null output path are both rejected with the same error, so callers
        // only ever receive a non-null resolved path.
        if (!Universal.Server.Utilities.FileSystemPathUtilities.TryResolveUnlinkedContainedPath(
                _configurationService.RepositoryDirectory,
                pathToResolve,
                out var path) ||
            path is null)
        {
            throw AdminGrpc.Invalid("ConfigurationPathInvalid");
        }

        return path;
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack and throws on the first reparse point
    /// found at any depth. A missing directory is a no-op, and the attributes of the starting
    /// directory are not checked.
    /// </summary>
    private static void EnsureNoFileSystemLinksInDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        var pending = new Stack<string>();
        pending.Push(path);
        while (pending.TryPop(out var directory))
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                var attributes = File.GetAttributes(entry);
                // This check runs before the directory check, so a linked directory throws instead
                // of being pushed and is never walked into.
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw AdminGrpc.Invalid("ConfigurationPathInvalid");
                }

                if ((attributes & FileAttributes.Directory) != 0)
                {
                    pending.Push(entry);
                }
            }
        }
    }

    /// <summary>
    /// Both paths are required, because allowEmpty is not set, and both are normalized by
    /// ConfigurationPath before the move request is built.
    /// </summary>
    private static ConfigurationMoveRequest TransferRequest(TransferConfigurationItemRequest request)
    {
        var sourcePath = ConfigurationPath(request.SourcePath);
        var destinationPath = ConfigurationPath(request.DestinationPath);
        return new ConfigurationMoveRequest
        {
            SourcePath = sourcePath,
            DestinationPath = destinationPath
        };
    }

    /// <summary>
    /// Maps file-operation exceptions to gRPC errors. ValidationException becomes InvalidArgument,
    /// and every IOException, subclasses included, becomes AlreadyExists. ArgumentException and its
    /// subclasses go through AdminGrpc.Invalid with their message. Any other exception propagates
    /// unchanged.
    /// </summary>
    private static async Task<T> RunFileOperationAsync<T>(Func<Task<T>> operation)
    {
        try
        {
            return await operation();
        }
        catch (ValidationException ex)
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, ex.Message));
        }
        catch (IOException ex)
        {
            throw new RpcException(new Status(StatusCode.AlreadyExists, ex.Message));
        }
        catch (ArgumentException ex)
        {
            throw AdminGrpc.Invalid(ex.Message);
        }
    }

    private static Task RunFileOperationAsync(Func<Task> operation)
    {
        // Wraps the void operation with a placeholder result so both overloads share one exception
        // mapping.
        return RunFileOperationAsync(async () =>
        {
            await operation();
            return true;
        });
    }

    private async Task RequireFilesAccessAsync(string access, ServerCallContext context)
    {
        // The permission name is built from the access word. For example, "update" checks
        // "settings.files/update".
        var authorized = await _permissionHandler.IsAuthorized(context.GetHttpContext().User, $"settings.files/{access}");
        if (!authorized)
        {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        }
    }

    private async Task RequireFilesReadOrUpdateAsync(ServerCallContext context)
    {
        var principal = context.GetHttpContext().User;
        // Either permission is enough. The update permission is only queried when the read check
        // fails.
        if (!(await _permissionHandler.IsAuthorized(principal, "settings.files/read")) &&
            !(await _permissionHandler.IsAuthorized(principal, "settings.files/update")))
        {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        }
    }

    private async Task EnsureFilesEditableAsync()
    {
        // Editability depends on the configuration, git sync, git settings, node name and database
        // state that AdminConsoleEditability evaluates. When it is not editable, the call fails
        // with FailedPrecondition "AdminConsoleReadOnly".
        if (!await AdminConsoleEditability.CanEditAsync(_configurationService, _gitSyncService, _gitSettingsService, _nodeNameService, _database))
        {
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "AdminConsoleReadOnly"));
        }
    }

    private void RequireLicense()
    {
        if (!_licenseService.IsLicensed())
        {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "LicenseRequired"));
        }
    }

    private void RequireChangeTracking()
    {
        if (!ChangeTrackingEnabled())
        {
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "ConfigurationChangesDisabledDescription"));
        }
    }

    private bool ChangeTrackingEnabled()
    {
        // Only the exact, case-sensitive string "false" disables tracking. A missing setting,
        // "False" or any other value leaves tracking enabled.
        return _configurationService.GetSetting(ConfigurationSetting.ConfigurationChangeTrackingEnabled) != "false";
    }

    private Task<bool> AutoReloadDisabledAsync()
    {
        return IsAutoReloadDisabledAsync();
    }

    /// <summary>
    /// When tracking is disabled, the result carries only TrackingEnabled = false, with no pending
    /// groups, history or reload flags. AutoReload is true only when auto-reload is not disabled
    /// and this computer's EditMode is Code.
    /// </summary>
    private async Task<ConfigurationChanges> MapConfigurationChangesAsync(ServerCallContext context)
    {
        var result = new ConfigurationChanges
        {
            TrackingEnabled = ChangeTrackingEnabled()
        };
        if (!result.TrackingEnabled)
        {
            return result;
        }

        var tracker = ChangeTracker(context);
        result.AutoReloadDisabled = await AutoReloadDisabledAsync();
        var computerService = context.GetHttpContext().RequestServices.GetRequiredService<IComputerService>();
        var computer = await computerService.GetThisComputerAsync();
        result.AutoReload = !result.AutoReloadDisabled &&
                            computer.EditMode == EditMode.Code;
        result.Pending.Add(tracker.GetPendingGroups().Select(MapChangeGroup));
        result.History.Add(tracker.GetHistory().Select(MapChangeRecord));
        // Cancellation is checked after the snapshot is built, so a cancelled call throws instead
        // of returning data.
        context.CancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    private static ConfigurationChangeGroup MapChangeGroup(PowerShellUniversal.ConfigurationChangeGroup group)
    {
        // Null strings are replaced with "" because generated protobuf string setters reject null.
        var result = new ConfigurationChangeGroup
        {
            Key = group.GroupKey ?? "",
            Name = group.GroupName ?? "",
            AffectedResources = group.AffectedResourceSummary,
            FileCount = group.FileCount,
            ChangeCount = group.ChangeCount,
            LastDetected = AdminGrpc.Timestamp(group.LastDetected),
            Source = group.Source.ToString()
        };
        // Null paths are dropped because protobuf repeated fields reject null elements.
        result.Paths.Add(group.Paths.Where(path => path != null));
        return result;
    }

    private static ConfigurationChangeRecord MapChangeRecord(PowerShellUniversal.ConfigurationChangeRecord record)
    {
        return new ConfigurationChangeRecord
        {
            Timestamp = AdminGrpc.Timestamp(record.Timestamp),
            Path = record.Path ?? "",
            GroupName = record.GroupName ?? "",
            AffectedResources = record.AffectedResourceSummary,
            Sha = record.Sha ?? "",
            Source = record.Source.ToString(),
            State = record.State.ToString()
        };
    }

    private static string UserName(ServerCallContext context)
    {
        // Returns "" when there is no identity or its name is null.
        return context.GetHttpContext().User.Identity?.Name ?? "";
    }

    private static IUniversalConfigurationService ConfigurationFiles(ServerCallContext context)
    {
        return context.GetHttpContext().RequestServices.GetRequiredService<IUniversalConfigurationService>();
    }

    private static IConfigurationChangeTracker ChangeTracker(ServerCallContext context)
    {
        return context.GetHttpContext().RequestServices.GetRequiredService<IConfigurationChangeTracker>();
    }

    /// <summary>
    /// Runs a non-initial sync of every configuration type, then copies the status list into an
    /// array so later changes do not alter the result.
    /// </summary>
    private static async Task<IEnumerable<ConfigurationResult>> ReloadAllAsync(
        IUniversalConfigurationService service,
        CancellationToken cancellationToken)
    {
        await service.SyncAsync(initialSync: false, cancellationToken: cancellationToken);
        return service.GetStatus().ToArray();
    }

    /// <summary>
    /// Syncs a single type and looks up its status by the type's short name. For example, Script is
    /// looked up as "Script".
    /// </summary>
    private static async Task<IEnumerable<ConfigurationResult>> ReloadTypeAsync<T>(
        IUniversalConfigurationService service,
        CancellationToken cancellationToken) where T : IModel
    {
        await service.SyncAsync<T>(cancellationToken: cancellationToken);
        return new[] { service.GetStatus(typeof(T).Name) };
    }

    /// <summary>
    /// Every dashboard section is filled only when its permission check passed, so an unauthorized
    /// section stays empty. The computers check uses the "/view" suffix, while the others use the
    /// area permission itself.
    /// </summary>
    public override async Task<HomeDashboard> GetHome(GetHomeRequest request, ServerCallContext context)
    {
        var principal = context.GetHttpContext().User;
        var cancellationToken = context.CancellationToken;

        var editorIdentity = await GetEditorIdentityAsync(context);
        var result = new HomeDashboard
        {
            ShowGallery = _identityService.GetIdentitySettings(editorIdentity)?.HideModuleHomePageCard != true,
            Licensed = _licenseService.GetLicenseState().Licensed,
            CanViewJobs = await AuthorizedAsync("automation.jobs"),
            CanViewSessions = await AuthorizedAsync("platform.usersessions"),
            CanViewPlatform = await AuthorizedAsync("platform"),
            CanViewHealthChecks = await AuthorizedAsync("platform.healthchecks"),
            CanViewNotifications = await AuthorizedAsync("platform.notifications"),
            CanViewComputers = await _permissionHandler.IsAuthorized(principal, "platform.computers/view")
        };

        // The hourly window ends at the current hour truncated. For example, at 14:37 UTC, utcHour
        // is 14:00, since is 14:37 the previous day, and the 24 buckets run from utcHour minus 23
        // hours up to utcHour, each labelled in local time.
        var utcNow = DateTime.UtcNow;
        var utcHour = utcNow.TruncateToHour();
        var localHour = _timeProvider.ToLocalDateTime(utcHour);
        var since = utcNow.AddHours(-24);

        if (result.CanViewComputers)
        {
            result.NodeName = _nodeNameService.GetNodeName();
            result.Uptime = (utcNow - System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime()).Humanize();
        }

        if (result.CanViewJobs)
        {
            // Jobs are counted per hour and status in the database, from since up to but not
            // including utcHour, so jobs from the current partial hour are left out.
            var jobs = (await _database.GetTable<Job>()
                .QuerySingleAsync(q => Task.FromResult(q
                    .Where(j => j.CreatedTime >= since && j.CreatedTime < utcHour)
                    .GroupBy(j => new { j.CreatedTime.Year, j.CreatedTime.Month, j.CreatedTime.Day, j.CreatedTime.Hour, j.Status })
                    .Select(g => new { g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, g.Key.Status, Count = g.Count() })
                    .ToList())))
                .Select(g => new JobChartGroup(new DateTime(g.Year, g.Month, g.Day, g.Hour, 0, 0, DateTimeKind.Utc), g.Count, g.Status))
                .ToList();

            for (var hour = 23; hour >= 0; hour--)
            {
                var groups = jobs
                    .Where(group => group.EndTime == utcHour.AddHours(-hour))
                    .ToList();
                // Warnings are not subtracted, so they count as successful. With 10 jobs in an
                // hour, 2 failed, 1 error and 3 warnings, the result is Successful 7 and Warning
                // 3.
                var total = groups.Sum(group => group.Count);
                var failed = groups.FirstOrDefault(group => group.Status == JobStatus.Failed)?.Count ?? 0;
                var errors = groups.FirstOrDefault(group => group.Status == JobStatus.Error)?.Count ?? 0;
                result.Jobs.Add(new HomeJobHour
                {
                    Hour = localHour.AddHours(-hour).ToChartHourString(),
                    Total = total,
                    Successful = total - failed - errors,
                    Failed = failed,
                    Warning = groups.FirstOrDefault(group => group.Status == JobStatus.Warning)?.Count ?? 0,
                    Error = errors
                });
            }
        }

        if (result.CanViewSessions)
        {
            // Only sessions still connected (no DisconnectedTime) are counted, grouped by the hour
            // they connected. Here the upper bound includes utcHour.
            var sessions = (await _database.GetTable<UserSession>()
                .QuerySingleAsync(q => Task.FromResult(q
                    .Where(s => s.DisconnectedTime == null && s.ConnectedTime >= since && s.ConnectedTime <= utcHour)
                    .GroupBy(s => new { s.ConnectedTime.Year, s.ConnectedTime.Month, s.ConnectedTime.Day, s.ConnectedTime.Hour })
                    .Select(g => new { g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, Count = g.Count() })
                    .ToList())))
                .Select(g => new UserSessionChartGroup(new DateTime(g.Year, g.Month, g.Day, g.Hour, 0, 0, DateTimeKind.Utc), g.Count))
                .ToList();

            for (var hour = 23; hour >= 0; hour--)
            {
                result.Sessions.Add(new HomeSessionHour
                {
                    Hour = localHour.AddHours(-hour).ToChartHourString(),
                    Count = sessions.FirstOrDefault(session => session.ConnectedTime == utcHour.AddHours(-hour))?.Count ?? 0
                });
            }
        }

        if (result.CanViewPlatform)
        {
            // Apps exclude hidden ones and are listed only when there is at least one. The other
            // resource types below are always listed, even with a count of zero.
            var appCount = await _database.GetTable<Dashboard>().Where(app => !app.Hidden).CountAsync();
            if (appCount > 0)
            {
                result.Resources.Add(new HomeResourceCount { Type = "App", Count = appCount });
            }

            await AddResourceCountAsync<Endpoint>("Endpoint");
            await AddResourceCountAsync<Schedule>("Schedule");
            await AddResourceCountAsync<Terminal>("Terminal");
            await AddResourceCountAsync<PortalPage>("Portal Page");
            await AddResourceCountAsync<Script>("Script");
            await AddResourceCountAsync<Trigger>("Trigger");
            result.ProcessCount = await _database.GetTable<ChildProcess>().CountAsync();
            result.LicenseDescription = "Unlicensed";
            // Licensed servers show the end date of the first license record in the server's short
            // date format. When licensed but no record exists, the account-based description is
            // shown instead.
            if (_licenseService.IsLicensed())
            {
                var license = (await _licenseService.Get()).FirstOrDefault();
                result.LicenseDescription = license == null
                    ? "Daldevel Account"
                    : $"Licensed until {license.EndDate.ToShortDateString()}";
            }

            async Task AddResourceCountAsync<T>(string type) where T : IModel
            {
                var count = await _database.GetTable<T>().CountAsync();
                result.Resources.Add(new HomeResourceCount { Type = type, Count = count });
            }
        }

        if (result.CanViewHealthChecks)
        {
            // Only current health checks are included, newest first. A null name or computer is
            // mapped to "".
            result.HealthChecks.Add(_database.Get<HealthCheck>()
                .Where(check => check.Current)
                .OrderByDescending(check => check.TimeStamp)
                .Select(check => new HomeHealthCheck
                {
                    Status = (int)check.Status,
                    Name = check.Name ?? "",
                    Node = check.Computer ?? ""
                }));
        }

        if (result.CanViewNotifications)
        {
            // Only the 20 most recently created notifications are returned, whether viewed or not.
            var notifications = await _database.GetTable<Notification>().QuerySingleAsync(query =>
                Task.FromResult(query.OrderByDescending(notification => notification.CreatedTime).Take(20).ToList()));
            result.Notifications.Add(notifications.Select(MapNotification));
        }

        cancellationToken.ThrowIfCancellationRequested();
        return result;

        // Captures the request principal so each area check above is a single call.
        async Task<bool> AuthorizedAsync(string permission)
        {
            return await _permissionHandler.IsAuthorized(principal, permission);
        }
    }

    /// <summary>
    /// Sets HideModuleHomePageCard on the editor's identity settings, so later GetHome calls return
    /// ShowGallery false. The response is always Hidden = true.
    /// </summary>
    public override async Task<HomeGalleryPreference> DismissHomeGallery(GetHomeRequest request, ServerCallContext context)
    {
        var identity = await GetEditorIdentityAsync(context);
        await _identityService.UpdateIdentitySettingsAsync(identity.Id, settings =>
        {
            settings.HideModuleHomePageCard = true;
        });
        context.CancellationToken.ThrowIfCancellationRequested();
        return new HomeGalleryPreference { Hidden = true };
    }

    /// <summary>
    /// Long poll: it returns as soon as the counts of unviewed notifications per level differ from
    /// the ones the client sent (at once when it sent none). The query runs every 1.5 seconds
    /// until the call is cancelled, which returns empty counts.
    /// </summary>
    public override async Task<NotificationCounts> WatchNotificationCounts(
        WatchNotificationCountsRequest request,
        ServerCallContext context)
    {
        while (!context.CancellationToken.IsCancellationRequested)
        {
            var levels = await _database.GetTable<Notification>().QuerySingleAsync(query => Task.FromResult(query
                .Where(notification => !notification.Viewed)
                .Select(notification => notification.Level)
                .ToList()));
            var counts = new NotificationCounts
            {
                Information = levels.Count(level => level == NotificationLevel.Information),
                Warning = levels.Count(level => level == NotificationLevel.Warning),
                Error = levels.Count(level => level == NotificationLevel.Error)
            };

            // Generated protobuf messages compare by value, so any change in any of the three
            // level counts ends the poll.
            if (request.Previous == null || !counts.Equals(request.Previous))
            {
                return counts;
            }

            await context.CancellationToken.SleepSafely(1500);
        }

        return new NotificationCounts();
    }

    public override async Task<ConsoleNotificationsResponse> ListNotifications(ConsoleNotificationsRequest request, ServerCallContext context)
    {
        // Page must be at least 1, PageSize from 1 to 200, Level (when given) from 0 to 2, and
        // Sort empty or one of the four notification property names.
        if (request.Page < 1 ||
            request.PageSize is < 1 or > AdminGrpc.MaximumPageSize ||
            (request.HasLevel && request.Level is < 0 or > 2) ||
            request.Sort is not ("" or nameof(Notification.Level) or nameof(Notification.Title) or nameof(Notification.Description) or nameof(Notification.CreatedTime)))
        {
            throw AdminGrpc.Invalid("Invalid notification query.");
        }

        // The offset is computed as a long so large pages cannot overflow. For example, Page
        // 20,000,000 with PageSize 200 gives 3,999,999,800, which exceeds int.MaxValue and is
        // rejected.
        var offset = ((long)request.Page - 1) * request.PageSize;
        if (offset > int.MaxValue)
        {
            throw AdminGrpc.Invalid("Invalid notification page.");
        }

        // The level filter runs in the database query, but the search filter runs in memory on
        // every notification of that level. The search is a case-insensitive substring match on
        // Title or Description.
        var matches = (await _database.GetTable<Notification>().QuerySingleAsync(query => Task.FromResult(query
                .Where(notification => !request.HasLevel || notification.Level == (NotificationLevel)request.Level)
                .ToList())))
            .Where(notification => string.IsNullOrWhiteSpace(request.Search)
                || (notification.Title ?? "").Contains(request.Search, StringComparison.OrdinalIgnoreCase)
                || (notification.Description ?? "").Contains(request.Search, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // An empty Sort falls through to CreatedTime.
        Func<Notification, object> key = request.Sort switch
        {
            nameof(Notification.Level) => notification => notification.Level,
            nameof(Notification.Title) => notification => notification.Title ?? "",
            nameof(Notification.Description) => notification => notification.Description ?? "",
            _ => notification => notification.CreatedTime
        };
        // An empty Sort is always descending, so the default order is newest first. A named sort
        // is ascending unless Descending is set.
        var ordered = request.Descending || request.Sort == "" ? matches.OrderByDescending(key) : matches.OrderBy(key);

        // Total counts every match, not just this page. CanClear reflects the caller's delete
        // permission on notifications.
        var result = new ConsoleNotificationsResponse { TotalCount = matches.Count };
        result.Notifications.Add(ordered.Skip((int)offset).Take(request.PageSize).Select(MapNotification));
        result.CanClear = await _permissionHandler.IsAuthorized(context.GetHttpContext().User, "platform.notifications/delete");
        return result;
    }

    /// <summary>
    /// The Id uses the invariant culture so its text does not depend on the server locale. Null
    /// text fields become "" for protobuf.
    /// </summary>
    private static HomeNotification MapNotification(Notification notification) => new()
    {
        Id = notification.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Level = (int)notification.Level,
        Title = notification.Title ?? "",
        Description = notification.Description ?? "",
        CreatedAt = AdminGrpc.Timestamp(notification.CreatedTime),
        Destination = notification.TargetUrl ?? "",
        StackTrace = notification.StackTrace ?? ""
    };
}
