/*
 * Serves the admin console's notification clearing, Get Started onboarding, support diagnostics
 * and per-user settings over gRPC, using injected services shared with the rest of the partial
 * class. The onboarding calls check permission first, then that the console is editable, then that
 * the caller has an identity, and only then pick a free name and create a terminal or script. The
 * support calls map server state into protobuf messages: version, configuration, environment
 * variables, ad hoc database commands, Git status and commands, memory cache entries and a
 * streamed support package. Null strings are replaced with empty ones throughout, because
 * generated protobuf string setters reject null. GetUserSettings builds one snapshot from the
 * identity's stored settings, the caller's claims and the pinned-menu catalog, and
 * ResetUserSettings returns that same snapshot after clearing the settings.
 */
using System.Security.Claims;
using System.Data;
using System.IO;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Caching.Memory;
using PowerShellUniversal;
using PowerShellUniversal.Authentication;
using PowerShellUniversal.Configuration;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using Universal.Server.Translations;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;
using Identity = PowerShellUniversal.Identity;
using Notification = PowerShellUniversal.Notification;
using Script = PowerShellUniversal.Script;
using Terminal = PowerShellUniversal.Terminal;

namespace Universal.Server.Services.Admin;

// Local admin-console data and user settings RPCs.
internal sealed partial class AdminConsoleGrpcService : ConsoleService.ConsoleServiceBase
{
    public override async Task<ClearNotificationsResponse> ClearNotifications(
        ClearNotificationsRequest request,
        ServerCallContext context)
    {
        // Because && binds tighter than ||, this rejects two cases: All set together with explicit
        // ids, and All unset with a number of ids outside 1 to 200. For example, All=false with 0
        // ids or with 201 ids fails, and All=true with no ids passes.
        if (request.All && request.Ids.Count > 0 || !request.All && request.Ids.Count is < 1 or > 200)
        {
            throw AdminGrpc.Invalid("Select notifications to clear or explicitly clear all notifications.");
        }

        // Ids are parsed through AdminGrpc.ParseId under the field name notification_id, and
        // duplicates are then dropped, so ["5","5"] becomes [5]. When All is set, the list is
        // empty here.
        long[] ids = [.. request.Ids
            .Select(id => AdminGrpc.ParseId(id, "notification_id"))
            .Distinct()];
        // A cancelled call stops before any notification is removed.
        context.CancellationToken.ThrowIfCancellationRequested();
        var notificationService = context.GetHttpContext().RequestServices
            .GetRequiredService<UniversalAutomation.Common.Interfaces.INotificationService>();

        if (request.All)
        {
            await notificationService.ClearNotificationsAsync();
        }
        else
        {
            // Only Id is filled on each Notification, which is all the selective overload is
            // handed.
            await notificationService.ClearNotificationsAsync(ids.Select(id => new Notification { Id = id }));
        }

        return new ClearNotificationsResponse();
    }

    /// <summary>
    /// Both the terminal and script flags require an editable console, and the &amp;&amp; operators
    /// skip their permission checks when it is read-only. Support visibility depends only on
    /// settings.files/read. ShowGetStarted is false when the identity has no stored settings.
    /// </summary>
    public override async Task<Onboarding> GetOnboarding(
        SupportRequest request,
        ServerCallContext context)
    {
        var identity = await GetEditorIdentityAsync(context);
        bool editable = await CanEditOnboardingAsync();
        bool canOpenTerminal = editable && await CanOpenTerminalAsync(context);
        bool canCreateScript = editable
            && await OnboardingAuthorizedAsync(context, "automation.scripts", "create");
        bool supportFilesAvailable = await OnboardingAuthorizedAsync(context, "settings.files", "read");
        bool showGetStarted = _identityService.GetIdentitySettings(identity)?.ShowGetStarted ?? false;

        return new Onboarding
        {
            CanOpenTerminal = canOpenTerminal,
            CanCreateScript = canCreateScript,
            CanViewSupport = supportFilesAvailable,
            ShowGetStarted = showGetStarted
        };
    }

    public override async Task<OnboardingResult> StartOnboardingTerminal(
        SupportRequest request,
        ServerCallContext context)
    {
        // Permission is checked before editability, so an unauthorized caller gets
        // PermissionDenied even when the console is read-only.
        if (!await CanOpenTerminalAsync(context))
        {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        }

        await EnsureOnboardingEditableAsync();
        var services = context.GetHttpContext().RequestServices;
        // The identity is resolved before anything is created, so an unauthenticated call leaves
        // no orphan terminal record behind.
        var identity = await RequireOnboardingIdentityAsync(context);
        // The name is made unique against the Terminal table. The record is saved before
        // StartAsync runs, and the returned path points at the started instance.
        var terminal = new Terminal
        {
            Name = UniqueOnboardingName("Getting Started Terminal", name => _database.GetTable<Terminal>()
                .Any(item => item.Name == name)),
            Description = "Created from Get Started.",
            KeepHistory = true,
            IdleTimeout = 5
        };

        await services.GetRequiredService<IModelService<Terminal>>().CreateAsync(terminal);
        var instance = await services.GetRequiredService<ITerminalManager>().StartAsync(terminal, identity);

        return new OnboardingResult { Path = $"./admin/terminals/instances/{instance.Id}" };
    }

    public override async Task<OnboardingResult> CreateOnboardingScript(
        SupportRequest request,
        ServerCallContext context)
    {
        if (!await OnboardingAuthorizedAsync(context, "automation.scripts", "create"))
        {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        }

        await EnsureOnboardingEditableAsync();
        var identity = await RequireOnboardingIdentityAsync(context);
        // Uniqueness is checked on the name without its extension, and ".ps1" is appended
        // afterwards. If the base name is taken, the result is "Getting Started Script 2.ps1".
        string name = UniqueOnboardingName("Getting Started Script", exists => _database.GetTable<Script>()
            .Any(item => item.Name == exists)) + ".ps1";
        var script = new Script
        {
            Name = name,
            Content = "# Write your PowerShell here\n",
            Identity = identity,
            CreatedTime = DateTime.UtcNow
        };

        await _scriptService.CreateAsync(script);
        // script.Id is read after CreateAsync, which is what fills it for the returned path.
        return new OnboardingResult { Path = $"./admin/scripts/id/{script.Id}" };
    }

    private async Task<bool> CanOpenTerminalAsync(ServerCallContext context)
    {
        // The checks short-circuit in order: license, then the Terminals feature flag, then
        // permission. The caller needs both create and execute on automation.terminals.
        return _licenseService.IsLicensed()
            && !_features.IsFeatureDisabled(Features.Terminals)
            && await OnboardingAuthorizedAsync(context, "automation.terminals", "create")
            && await OnboardingAuthorizedAsync(context, "automation.terminals", "execute");
    }

    private Task<bool> CanEditOnboardingAsync()
    {
        // Editability is decided by AdminConsoleEditability from configuration, Git sync and
        // settings, node name and database state. This partial only forwards those services.
        return AdminConsoleEditability.CanEditAsync(
            _configurationService,
            _gitSyncService,
            _gitSettingsService,
            _nodeNameService,
            _database);
    }

    private async Task EnsureOnboardingEditableAsync()
    {
        if (!await CanEditOnboardingAsync())
        {
            // A read-only console is reported as FailedPrecondition with the code text
            // AdminConsoleReadOnly, not as a permission error.
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "AdminConsoleReadOnly"));
        }
    }

    private Task<bool> OnboardingAuthorizedAsync(ServerCallContext context, string resource, string access)
    {
        // Every permission probe first honours cancellation. The permission string is resource and
        // access joined by a slash, for example automation.scripts/create.
        context.CancellationToken.ThrowIfCancellationRequested();
        return _permissionHandler.IsAuthorized(
            context.GetHttpContext().User,
            resource + "/" + access);
    }

    private async Task<Identity> RequireOnboardingIdentityAsync(ServerCallContext context)
    {
        // Two separate conditions both yield Unauthenticated: the HTTP principal is not
        // authenticated, or the identity service returns no identity.
        if (context.GetHttpContext().User.Identity?.IsAuthenticated != true)
        {
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Unauthenticated"));
        }

        return await _identityService.GetIdentityAsync() ??
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Unauthenticated"));
    }

    /// <summary>
    /// Returns baseName if it is free, otherwise tries "baseName 2", "baseName 3" and so on, so
    /// suffix 1 is never produced. With "Getting Started Terminal" and "Getting Started Terminal 2"
    /// both taken, the result is "Getting Started Terminal 3". Each probe calls exists once.
    /// </summary>
    private static string UniqueOnboardingName(string baseName, Func<string, bool> exists)
    {
        if (!exists(baseName))
        {
            return baseName;
        }

        int suffix = 2;
        while (true)
        {
            string candidate = $"{baseName} {suffix}";
            if (!exists(candidate))
            {
                return candidate;
            }

            suffix++;
        }
    }

    private static string ResolveNoticesDirectory(string contentRoot)
    {
        string[] candidates =
        [
            AppContext.BaseDirectory,
            Path.Combine(contentRoot, "OpenSource")
        ];

        // Picks the first candidate folder that contains the NoticesJson file. If neither has it,
        // the application base directory is returned anyway.
        return candidates.FirstOrDefault(path => File.Exists(Path.Combine(path, NoticesJson)))
            ?? candidates[0];
    }

    public override Task<SupportInfo> GetSupportInfo(SupportRequest request, ServerCallContext context)
    {
        // Missing version or settings become empty strings rather than nulls in the reply.
        return Task.FromResult(new SupportInfo
        {
            Version = _updateCheckService.GetCurrentVersion() ?? string.Empty,
            ConnectionString = _configurationService.GetSetting(ConfigurationSetting.ConnectionString) ?? string.Empty,
            RepositoryFolder = _configurationService.GetSetting(ConfigurationSetting.RepositoryPath) ?? string.Empty
        });
    }

    public override Task<SupportConfiguration> GetSupportConfiguration(SupportRequest request, ServerCallContext context)
    {
        var configuration = context.GetHttpContext().RequestServices.GetRequiredService<IConfiguration>();
        // GetDebugView is only available on IConfigurationRoot, so any other IConfiguration
        // implementation yields empty content.
        return Task.FromResult(new SupportConfiguration
        {
            Content = configuration is IConfigurationRoot root ? root.GetDebugView() : string.Empty
        });
    }

    public override Task<SupportEnvironment> GetSupportEnvironment(SupportRequest request, ServerCallContext context)
    {
        var response = new SupportEnvironment();
        // Each variable is copied field by field. Set is a boolean and needs no null replacement.
        response.Variables.Add(SupportEnvironmentVariables.Get().Select(variable =>
            new SupportEnvironmentVariable
            {
                Set = variable.Set,
                Name = variable.Name ?? string.Empty,
                Value = variable.Value ?? string.Empty,
                Description = variable.Description ?? string.Empty,
                PossibleValues = variable.PossibleValues ?? string.Empty
            }));

        return Task.FromResult(response);
    }

    public override async Task<SupportDatabaseExecuteResult> ExecuteSupportDatabase(
        SupportDatabaseRequest request,
        ServerCallContext context)
    {
        try
        {
            // The command text is run as given, and the reply reports the affected-row count as
            // text, e.g. "3 rows affected.".
            int rows = await _database.ExecuteAsync(request.Command);
            return new SupportDatabaseExecuteResult { Message = $"{rows} rows affected." };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Database errors come back as the message text of a successful RPC. Cancellation is
            // excluded from the filter, so it still propagates as a failure.
            return new SupportDatabaseExecuteResult { Message = exception.Message };
        }
    }

    public override Task<SupportDatabaseQueryResult> QuerySupportDatabase(
        SupportDatabaseRequest request,
        ServerCallContext context)
    {
        var response = new SupportDatabaseQueryResult();
        try
        {
            using DataTable table = _database.Query(request.Command, request.Configuration);
            response.Columns.Add(table.Columns.Cast<DataColumn>().Select(column => column.ColumnName));
            foreach (DataRow source in table.Rows)
            {
                var row = new SupportDatabaseRow();
                // Each value becomes a string and null becomes empty; _database null values are
                // converted by their own ToString.
                row.Values.Add(source.ItemArray.Select(value => value?.ToString() ?? string.Empty));
                response.Rows.Add(row);
            }

            // Success is set only after every row has been copied. On failure it keeps its default
            // of false.
            response.Success = true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Columns and rows that were added before the exception are cleared, so a failed query
            // returns only Error.
            response.Columns.Clear();
            response.Rows.Clear();
            response.Error = exception.Message;
        }

        return Task.FromResult(response);
    }

    public override async Task<SupportGit> GetSupportGit(SupportRequest request, ServerCallContext context)
    {
        // When Git sync is off, only Enabled=false is returned and no Git service call is made.
        var result = new SupportGit { Enabled = _gitSyncService.IsEnabled };
        if (!result.Enabled)
        {
            return result;
        }

        result.Status = _gitService.GetStatus() ?? string.Empty;
        result.Conflicted = _gitService.IsConflicted();
        result.Sha = _gitService.HeadSha ?? string.Empty;
        // The branch comes from the async settings lookup and the remote from the synchronous one,
        // both with a null computer argument. A missing settings record yields empty strings.
        var settings = await _gitSettingsService.GetSettingsForComputerAsync(null);
        result.Branch = settings?.Branch ?? string.Empty;
        result.Remote = _gitSettingsService.GetSettingsForComputer(null)?.Remote ?? string.Empty;
        result.Branches.Add(_gitService.GetBranches(false).Select(branch => new SupportGitBranch
        {
            Name = branch.Name ?? string.Empty,
            Remote = branch.Remote ?? string.Empty,
            Sha = branch.Sha ?? string.Empty
        }));
        return result;
    }

    public override async Task<SupportGitCommandResult> RunSupportGitCommand(
        SupportGitCommandRequest request,
        ServerCallContext context)
    {
        // Every Git command is refused with FailedPrecondition while sync is disabled.
        if (!_gitSyncService.IsEnabled)
        {
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "Git isn't enabled"));
        }

        try
        {
            switch (request.Command)
            {
                case SupportGitCommand.AddRemote:
                    if (string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.Url))
                    {
                        throw AdminGrpc.Invalid("Remote name and URL are required.");
                    }

                    _gitService.AddRemote(request.Name, request.Url);
                    break;
                case SupportGitCommand.ResetHard:
                    _gitService.ResetHard();
                    break;
                case SupportGitCommand.Pull:
                    await _gitService.PullAsync();
                    break;
                case SupportGitCommand.Push:
                    await _gitService.PushAsync();
                    break;
                case SupportGitCommand.ForcePush:
                    await _gitService.ForcePushAsync();
                    break;
                default:
                    throw AdminGrpc.Invalid("Unsupported Git command.");
            }
        }
        catch (Exception exception) when (exception is not RpcException and not OperationCanceledException)
        {
            throw new RpcException(new Status(StatusCode.Internal, exception.Message));
        }

        return new SupportGitCommandResult();
    }

    public override Task<SupportCache> GetSupportCache(SupportRequest request, ServerCallContext context)
    {
        var cache = context.GetHttpContext().RequestServices.GetRequiredService<IMemoryCache>();
        var response = new SupportCache();
        // GetKeys<string> only lists string keys. Each value is rendered with ToString, and a null
        // value becomes an empty string.
        foreach (string key in cache.GetKeys<string>())
        {
            response.Entries.Add(new SupportCacheEntry
            {
                Key = key,
                Value = cache.Get(key)?.ToString() ?? string.Empty
            });
        }

        return Task.FromResult(response);
    }

    public override async Task DownloadSupportPackage(
        SupportRequest request,
        IServerStreamWriter<SupportPackageChunk> responseStream,
        ServerCallContext context)
    {
        var support = context.GetHttpContext().RequestServices.GetRequiredService<ISupportPackageService>();
        // The package is created before the try, so a failed CreateAsync leaves nothing for the
        // finally block to delete.
        var package = await support.CreateAsync(context.CancellationToken);
        try
        {
            // The first message carries only the file name, built from the current UTC date in
            // yyyy-MM-dd form. The data chunks follow.
            await responseStream.WriteAsync(new SupportPackageChunk
            {
                FileName = $"support-package.{DateTime.UtcNow:yyyy-MM-dd}.zip"
            });

            byte[] buffer = new byte[SupportPackageChunkSize];
            await using var stream = package.OpenRead();
            // The pattern binds count only when a read returns more than zero bytes, and zero ends
            // the loop at end of stream. Each chunk is at most SupportPackageChunkSize bytes, and
            // the last may be shorter.
            while (await stream.ReadAsync(buffer.AsMemory(), context.CancellationToken) is > 0 and int count)
            {
                // ByteString.CopyFrom copies the bytes, so reusing the buffer for the next read
                // does not alter chunks already written.
                await responseStream.WriteAsync(new SupportPackageChunk { Chunk = ByteString.CopyFrom(buffer, 0, count) });
            }
        }
        finally
        {
            // Deletion runs whether streaming finished, failed or was cancelled. Only IOException
            // is swallowed.
            try
            {
                package.Delete();
            }
            catch (IOException)
            {
                // A locked temp file can be cleaned up later.
            }
        }
    }

    public override async Task<UserSettingsSnapshot> GetUserSettings(
        UserSettingsRequest request,
        ServerCallContext context)
    {
        Identity identity = await GetEditorIdentityAsync(context);
        var settings = _identityService.GetIdentitySettings(identity) ?? new IdentitySettings();
        var consoleHost = context.GetHttpContext().RequestServices.GetRequiredService<WasmAdminConsoleHost>();
        var principal = context.GetHttpContext().User;
        // The authentication type is mapped so that "Cookies" becomes "Form" and anything else
        // keeps its last dot-separated segment, e.g. "A.B.Negotiate" becomes "Negotiate". An empty
        // type stays empty.
        string authenticationType = principal.Identity?.AuthenticationType ?? "";
        TimeZoneInfo timeZone = ResolveUserTimeZone(request.TimeZone);

        var result = new UserSettingsSnapshot
        {
            UserName = principal.Identity?.Name ?? identity.Name ?? "",
            AuthenticationMethod = authenticationType == "Cookies"
                ? "Form"
                : authenticationType.Split('.').Last(),
            LocalAccount = _identityService.IsLocalAccount(identity.Name),
            AppCodeByDefault = settings.AppCodeByDefault,
            ShowGetStarted = settings.ShowGetStarted,
            Menu = MapUserMenu(MenuLayouts.Resolve(settings)),
            DefaultMenu = MapUserMenu(MenuLayouts.Default()),
            Revision = UserSettingsRevision(settings),
            Theme = identity.Theme is "dark" or "system" ? identity.Theme : "light",
            PageSize = settings.PageSize,
            TimeZoneId = timeZone.Id,
            TimeZoneDisplayName = timeZone.DisplayName,
            AdminConsoleChoiceAvailable = consoleHost.Offered,
            UseWasmAdminConsole = consoleHost.IsSelected(settings)
        };

        result.Roles.Add(principal.FindAll(ClaimTypes.Role).Select(claim => claim.Value));
        result.Permissions.Add(principal.FindAll("PSUPermission")
            .Select(claim => claim.Value.Replace("(.*)", "*")));
        result.Claims.Add(principal.Claims.Select(claim => new UserClaim
        {
            Type = claim.Type,
            ValueType = claim.ValueType,
            Value = claim.Value
        }));

        // The first Settings row is used for page visibility, and a default instance is used when
        // the table is empty.
        var server = _database.GetTable<Settings>().FirstOrDefault() ?? new Settings();
        // Only pages with a router link are listed. A page is Available when it is visible and its
        // link resolves back to the same key, compared case-insensitively.
        foreach (var page in PinnedMenuCatalog.All.Where(page => page.RouterLink != null))
        {
            result.Pages.Add(new UserMenuPage
            {
                Key = page.Key,
                Label = PageLabels.Qualified(page, _localizer),
                IconPath = AdminMenuIcons.GetPath(page.Icon),
                Path = page.RouterLink,
                Group = page.TabGroup ?? page.Section ?? "",
                Available = page.IsVisible(_identityService, securitySettings: null, server)
                    && PinnedMenuCatalog.TryResolveKey(page.RouterLink, out string? routedKey)
                    && string.Equals(page.Key, routedKey, StringComparison.OrdinalIgnoreCase)
            });

            // Settings tabs are limited to the user-settings group and need both visibility and a
            // successful policy check for the page's resource and access. The tab key drops the
            // "user-" prefix, so "user-theme" becomes "theme".
            if (page.TabGroup == "user-settings" && page.IsVisible(_identityService, securitySettings: null, server) &&
                await _authorizationService.AuthorizeAsync(
                    principal,
                    PermissionPolicy.GetPolicyName(page.Resource, page.Access)) is { Succeeded: true })
            {
                result.Tabs.Add(new UserSettingsTab
                {
                    Key = page.Key["user-".Length..],
                    Label = _localizer[page.LocKey ?? page.Label],
                    IconPath = AdminMenuIcons.GetPath(page.Icon)
                });
            }
        }

        // The snapshot is discarded if the call was cancelled while the pages were being
        // authorized.
        context.CancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    public override async Task<UserSettingsSnapshot> ResetUserSettings(
        UserSettingsRequest request,
        ServerCallContext context)
    {
        Identity identity = await GetEditorIdentityAsync(context);
        // The time zone is resolved only for its side effects and its result is discarded. Any
        // exception it raises stops the call before the stored settings are reset.
        ResolveUserTimeZone(request.TimeZone);
        await _identityService.ResetIdentitySettingsAsync(identity.Id);
        // After the reset, the reply is the same snapshot GetUserSettings builds, now reflecting
        // default settings.
        return await GetUserSettings(request, context);
    }
}
