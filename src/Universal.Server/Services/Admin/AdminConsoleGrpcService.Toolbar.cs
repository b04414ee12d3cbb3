/*
 * Builds the admin console's toolbar state for the calling user and serves the packaged
 * third-party notices. GetToolbar reads the first Settings row, the node name, configuration
 * settings and the caller's claims. From them it fills in chat availability, node count,
 * maintenance banner, pinned deployment, Git status and unviewed notification counts, with most
 * sections gated by a permission check. GetOpenSource looks for a JSON and a text notices file
 * under a directory derived from the content root. It reports NotGenerated when either file is
 * missing, Ready with parsed components on success, and Failed for the listed I/O and parse
 * exceptions.
 */
using System.Security.Claims;
using System.Text.Json;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using PowerShellUniversal;
using UniversalAutomation;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Computer = PowerShellUniversal.Computer;
using Notification = PowerShellUniversal.Notification;

namespace Universal.Server.Services.Admin;

/// <summary>
/// Implements <see cref="ConsoleService"/> for the admin-console shell: toolbar state and packaged third-party notices.
/// </summary>
internal sealed partial class AdminConsoleGrpcService : ConsoleService.ConsoleServiceBase
{
    public override async Task<AdminToolbar> GetToolbar(GetToolbarRequest request, ServerCallContext context)
    {
        var nodeName = _nodeNameService.GetNodeName();

        var settings = _database.GetTable<Settings>().FirstOrDefault();

        var user = context.GetHttpContext().User;
        var toolbar = new AdminToolbar { ChatIcon = AdminMenuIcons.GetPath("comment") };

        // When settings is null the null-conditional yields null, which is not true, so chat is
        // still checked. Anonymous callers, or a disabled Intelligence feature, leave
        // ChatAvailable at its default false.
        if (user.Identity?.IsAuthenticated == true && settings?.DisabledFeatures.HasFlag(Features.Intelligence) != true)
        {
            toolbar.ChatAvailable = AgentEditChatAvailability.HasAvailableAgents(
                _database,
                _permissionHandler,
                user.Identity.Name,
                user.Claims.Where(claim => claim.Type == "PSUPermission").Select(claim => claim.Value).ToArray(),
                user.GetRoles().ToArray());
        }

        toolbar.NodeName = nodeName;
        // Counts non-deleted server rows but reports at least 1, so an empty or all-deleted table
        // still shows one node.
        toolbar.NodeCount = Math.Max(1, _database.GetTable<Computer>().Get().Count(node => node.Type == ComputerType.Server && !node.Deleted));
        toolbar.DemoMode = _configurationService.GetSetting(ConfigurationSetting.Mode) == "Demo";
        // A missing or non-numeric SessionTimeout setting falls back to 25 minutes.
        toolbar.SessionTimeoutMinutes = int.TryParse(_configurationService.GetSetting(ConfigurationSetting.SessionTimeout), out var timeoutMinutes)
            ? timeoutMinutes
            : 25;

        if (settings?.MaintenanceBannerAdminConsoleEnabled == true)
        {
            // Null banner fields become empty strings, since protobuf string setters reject null.
            toolbar.MaintenanceBanner = new AdminMaintenanceBanner
            {
                Title = settings.MaintenanceBannerTitle ?? string.Empty,
                Message = settings.MaintenanceBannerMessage ?? string.Empty,
                Link = settings.MaintenanceBannerLink ?? string.Empty,
                LinkText = settings.MaintenanceBannerLinkText ?? string.Empty,
            };
        }

        // The pinned deployment is resolved only outside demo mode and when Git permits editing.
        // Otherwise PinnedDeployment keeps its default.
        if (!toolbar.DemoMode && await AdminConsoleEditability.GitAllowsEditingAsync(_gitSyncService, _gitSettingsService).ConfigureAwait(false))
        {
            var computer = _database.FirstOrDefault<Computer>(node => node.Name == nodeName);
            if (computer?.DeploymentVersion != null)
            {
                // Matches on both name and version of this node's deployment; no match gives an
                // empty string.
                toolbar.PinnedDeployment = _database.GetTable<Deployment>().Get()
                    .FirstOrDefault(deployment => deployment.Name == computer.DeploymentName && deployment.Version == computer.DeploymentVersion)?
                    .ToString() ?? string.Empty;
            }
        }

        // Every Git field below depends on this read permission; without it they all stay at their
        // defaults.
        toolbar.CanViewGit = await _permissionHandler.IsAuthorized(user, "settings.gitstatus/read");

        if (toolbar.CanViewGit)
        {
            var gitSettings = await _gitSettingsService.GetSettingsForComputerAsync();

            toolbar.GitEnabled = _gitSyncService.IsEnabled;
            // The per-computer SyncBehavior wins when present; otherwise the sync service's
            // Behavior is used. A disabled Git is never reported as one-way.
            toolbar.GitOneWay = toolbar.GitEnabled && (gitSettings?.SyncBehavior ?? _gitSyncService.Behavior) == GitSyncBehavior.OneWay;

            // The && short-circuits, so the update permission is only queried when Git is enabled
            // and two-way.
            toolbar.CanEditGit = toolbar.GitEnabled && !toolbar.GitOneWay
                && await _permissionHandler.IsAuthorized(user, "settings.gitstatus/update");
            toolbar.CanCommitGit = await _permissionHandler.IsAuthorized(user, "settings.git.commit/update");
            toolbar.CanReadGitFiles = await _permissionHandler.IsAuthorized(user, "settings.files/read");

            toolbar.GitPaused = gitSettings?.Paused ?? false;
            toolbar.GitEditing = _gitSyncService.IsEditing();
            toolbar.GitBranch = gitSettings?.Branch ?? string.Empty;

            if (toolbar.GitEnabled)
            {
                toolbar.GitConflicted = _gitService.IsConflicted() || _gitService.IsMerging();

                // Rows for this node are materialised with ToArray before ordering, so the
                // newest-by-Timestamp pick happens in memory.
                var status = _database.GetTable<GitStatus>()
                    .Where(status => status.ComputerName == nodeName)
                    .ToArray()
                    .OrderByDescending(status => status.Timestamp)
                    .FirstOrDefault();

                // A null status, when no rows exist, or any result outside this list leaves
                // GitFailed false.
                toolbar.GitFailed = status?.Result is GitStatusResult.Failed
                    or GitStatusResult.ConfigurationError
                    or GitStatusResult.NetworkError
                    or GitStatusResult.InvalidCredentials
                    or GitStatusResult.Conflict
                    or GitStatusResult.InvalidSshKey
                    or GitStatusResult.LocalAndRemoteChanges
                    or GitStatusResult.UnmanagedRepository
                    or GitStatusResult.Timeout
                    or GitStatusResult.AuthenticationPromptHang;

                // The reason is set only for a failure with a non-blank message; otherwise
                // GitFailureReason keeps its default.
                if (toolbar.GitFailed && !string.IsNullOrWhiteSpace(status?.ResultMessage))
                {
                    toolbar.GitFailureReason = status.ResultMessage;
                }
            }
        }

        toolbar.CanViewNotifications = await _permissionHandler.IsAuthorized(user, "platform.notifications/read");
        if (toolbar.CanViewNotifications)
        {
            // Flags a configuration error if any configuration file status reports Success false.
            toolbar.ConfigurationError = ConfigurationFiles(context).GetStatus().Any(status => !status.Success);

            // Tallies only unviewed notifications. Levels other than Information, Warning and
            // Error are skipped by the switch.
            foreach (var notification in _database.GetTable<Notification>().Where(item => !item.Viewed).ToArray())
            {
                switch (notification.Level)
                {
                    case NotificationLevel.Information:
                        toolbar.InformationCount += 1;
                        break;
                    case NotificationLevel.Warning:
                        toolbar.WarningCount += 1;
                        break;
                    case NotificationLevel.Error:
                        toolbar.ErrorCount += 1;
                        break;
                }
            }
        }

        return toolbar;
    }

    /// <summary>
    /// True when the DisableAutoReload setting is on or the per-computer Git sync is one-way.
    /// Unlike GetToolbar, it does not fall back to the sync service's Behavior when no per-computer
    /// settings exist.
    /// </summary>
    private async Task<bool> IsAutoReloadDisabledAsync()
    {
        var settings = _database.GetTable<Settings>().FirstOrDefault();
        var gitSettings = await _gitSettingsService.GetSettingsForComputerAsync();

        return (settings?.DisableAutoReload ?? false) || gitSettings?.SyncBehavior == GitSyncBehavior.OneWay;
    }

    public override async Task<OpenSourceNotices> GetOpenSource(SupportRequest request, ServerCallContext context)
    {
        var hostEnvironment = context.GetHttpContext().RequestServices.GetRequiredService<IWebHostEnvironment>();
        var contentRoot = ResolveNoticesDirectory(hostEnvironment.ContentRootPath);
        var jsonPath = Path.Combine(contentRoot, NoticesJson);
        var textPath = Path.Combine(contentRoot, NoticesText);
        // Both files must exist; either one missing means the notices were never generated, which
        // is reported as a state rather than an error.
        if (!File.Exists(jsonPath) || !File.Exists(textPath))
        {
            return new OpenSourceNotices { State = OpenSourceNoticesState.NotGenerated };
        }

        try
        {
            // The text is read before the JSON is parsed, so a bad JSON file still ends in Failed
            // rather than a partial result.
            var result = new OpenSourceNotices
            {
                State = OpenSourceNoticesState.Ready,
                Notices = await File.ReadAllTextAsync(textPath, context.CancellationToken).ConfigureAwait(false),
            };

            await using var stream = File.OpenRead(jsonPath);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: context.CancellationToken).ConfigureAwait(false);
            // A format value that does not match NoticesFormat throws InvalidDataException, which
            // the filter below turns into Failed.
            if (document.RootElement.GetProperty("format").GetString() != NoticesFormat)
            {
                throw new InvalidDataException("Unsupported third-party notices format.");
            }

            // Each component must carry all five properties. A missing one makes GetProperty throw
            // KeyNotFoundException, and a non-string value makes GetString throw
            // InvalidOperationException; both are caught below. JSON null becomes an empty string.
            foreach (var component in document.RootElement.GetProperty("components").EnumerateArray())
            {
                result.Components.Add(new OpenSourceComponent
                {
                    Package = component.GetProperty("name").GetString() ?? string.Empty,
                    Version = component.GetProperty("version").GetString() ?? string.Empty,
                    Ecosystem = component.GetProperty("ecosystem").GetString() ?? string.Empty,
                    License = component.GetProperty("license").GetString() ?? string.Empty,
                    Source = component.GetProperty("source").GetString() ?? string.Empty,
                });
            }

            return result;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Only the filtered exception types are logged and converted to Failed. Others, such
            // as cancellation of the request token, propagate to the caller.
            context.GetHttpContext().RequestServices.GetRequiredService<ILogger<AdminConsoleGrpcService>>()
                .LogError(exception, "Failed to load packaged third-party notices.");
            return new OpenSourceNotices { State = OpenSourceNoticesState.Failed };
        }
    }
}
