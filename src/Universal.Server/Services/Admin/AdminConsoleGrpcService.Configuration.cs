/*
 * Serves the admin console's gRPC read, file-management and reload calls. The capability list,
 * navigation menu, effective permissions and overview metrics each check the caller's permissions
 * against policy names such as "automation.scripts/read". Each configuration-file call follows the
 * same order. First it runs a files permission check, and for changes an editability check. Then
 * the request path goes through ConfigurationPath and a validation helper, and the work runs
 * through RunFileOperationAsync against ConfigurationFiles(context). Reload and change-tracking
 * calls also require a license, and some require change tracking, before they act on the pending
 * change groups.
 */
using System.Management.Automation.Language;
using System.IO;
using Grpc.Core;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Daldevel.PowerShellUniversal.Admin.V1;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using PowerShellUniversal;
using PowerShellUniversal.Authentication;
using PowerShellUniversal.Services;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;
using UniversalAutomation.ViewModels;
using Universal.Server.Translations;
using ConfigurationFile = Daldevel.PowerShellUniversal.Admin.V1.ConfigurationFile;
using Permission = Daldevel.PowerShellUniversal.Admin.V1.Permission;

namespace Universal.Server.Services.Admin;

/// <summary>Authorized admin-plane read, file management, and reload operations.</summary>
internal sealed partial class AdminConsoleGrpcService : ConsoleService.ConsoleServiceBase
{
    /// <summary>
    /// Builds the same answer on every call, from constants only, and makes no authorization check.
    /// The answer holds the transport limits and eight enabled v1 capability names, with upload
    /// size and stream retention both reported as 0.
    /// </summary>
    public override Task<CapabilitySet> GetCapabilities(GetCapabilitiesRequest request, ServerCallContext context)
    {
        var capabilities = new CapabilitySet
        {
            Limits = new TransportLimits
            {
                MaximumPageSize = AdminGrpc.MaximumPageSize,
                MaximumMessageBytes = AdminGrpc.MaximumMessageBytes,
                MaximumUploadBytes = 0,
                StreamRetentionSeconds = 0
            }
        };
        capabilities.Capabilities.Add(new Capability { Name = "automation.scripts", Version = "v1", Enabled = true });
        capabilities.Capabilities.Add(new Capability { Name = "automation.schedules", Version = "v1", Enabled = true });
        capabilities.Capabilities.Add(new Capability { Name = "automation.workflows", Version = "v1", Enabled = true });
        capabilities.Capabilities.Add(new Capability { Name = "automation.jobs", Version = "v1", Enabled = true });
        capabilities.Capabilities.Add(new Capability { Name = "apis.endpoints", Version = "v1", Enabled = true });
        capabilities.Capabilities.Add(new Capability { Name = "automation.terminals", Version = "v1", Enabled = true });
        capabilities.Capabilities.Add(new Capability { Name = "automation.terminals.pty", Version = "v1", Enabled = true });
        capabilities.Capabilities.Add(new Capability { Name = "operations", Version = "v1", Enabled = true });
        return Task.FromResult(capabilities);
    }

    /// <summary>
    /// Builds the menu for the calling user. Identity settings are passed only when the identity
    /// exists and has a positive Id; a null identity makes the comparison false, so null is passed.
    /// Each menu definition is kept or dropped by the callback, which authorizes the principal
    /// against the policy built from the definition's resource and access. First() throws if the
    /// Settings table is empty.
    /// </summary>
    public override async Task<AdminNavigation> GetNavigation(GetNavigationRequest request, ServerCallContext context)
    {
        var principal = context.GetHttpContext().User;
        var identity = await _identityService.GetIdentityAsync();
        var identitySettings = identity?.Id > 0 ? _identityService.GetIdentitySettings(identity) : null;
        return await AdminMenuProjection.BuildAsync(
            _database.GetTable<Settings>().First(),
            identitySettings,
            _licenseService.GetLicenseState().Licensed,
            _localizer,
            async definition => (await _authorizationService.AuthorizeAsync(principal, PermissionPolicy.GetPolicyName(definition.Resource, definition.Access))).Succeeded);
    }

    /// <summary>
    /// Reports which of the KnownActions the caller holds for each requested resource, looking at
    /// no more than MaximumPageSize entries. Resource names not in KnownResources are skipped and
    /// get no entry in the result. Known resources always get an entry, even when the action list
    /// is empty.
    /// </summary>
    public override async Task<EffectivePermissions> GetEffectivePermissions(GetEffectivePermissionsRequest request, ServerCallContext context)
    {
        var result = new EffectivePermissions();
        foreach (var resource in request.Resources.Take(AdminGrpc.MaximumPageSize))
        {
            var resourceType = resource.Name;
            if (!KnownResources.Contains(resourceType))
                continue;
            var permission = new Permission { ResourceType = resourceType, ResourceId = resource.Id };
            var permissionResource = await ResolvePermissionResourceAsync(resourceType, resource.Id);
            foreach (var action in KnownActions)
            {
                // With no resolved resource the policy is type-wide, for example
                // "automation.schedules/read". With one it is scoped, for example
                // "automation.scripts.Reports/Daily.ps1/read" for a script whose path resolves to
                // Reports/Daily.ps1.
                var policy = string.IsNullOrWhiteSpace(permissionResource)
                    ? $"{resourceType}/{action}"
                    : $"{resourceType}.{permissionResource}/{action}";
                if (await _permissionHandler.IsAuthorized(context.GetHttpContext().User, policy, null))
                    permission.Actions.Add(action);
            }
            result.Permissions.Add(permission);
        }
        return result;
    }

    /// <summary>
    /// Turns a request id into the name used in scoped policies. Script ids become the script's
    /// normalized path, and schedule ids become the schedule name. Other resource types, and ids
    /// that fail to parse as long, are returned unchanged. A blank id returns null, and so does a
    /// script or schedule that is not found, which makes the caller fall back to the type-wide
    /// policy.
    /// </summary>
    private async Task<string?> ResolvePermissionResourceAsync(string resourceType, string resourceId)
    {
        if (string.IsNullOrWhiteSpace(resourceId))
            return null;
        if (resourceType == "automation.scripts" && long.TryParse(resourceId, out var scriptId))
        {
            var script = await _scriptService.Get(new LongRequest(scriptId));
            // Backslashes become forward slashes and outer slashes are trimmed, so a FullPath of
            // "\Reports\Daily.ps1" gives "Reports/Daily.ps1".
            return script?.FullPath?.Replace('\\', '/').Trim('/');
        }
        if (resourceType == "automation.schedules" && long.TryParse(resourceId, out var scheduleId))
        {
            var schedule = await _scheduleService.Get(new LongRequest(scheduleId));
            return schedule?.Name;
        }
        return resourceId;
    }

    /// <summary>
    /// Adds a metric only for areas the caller may read, so the result can be empty. Scripts and
    /// schedules are counted by loading every item.
    /// </summary>
    public override async Task<ConsoleOverview> GetOverview(GetOverviewRequest request, ServerCallContext context)
    {
        var overview = new ConsoleOverview();
        var principal = context.GetHttpContext().User;
        if (await _permissionHandler.IsAuthorized(principal, "automation.scripts/read", null))
            overview.Metrics.Add(new OverviewMetric { Key = "scripts", Value = (await _scriptService.GetAll()).LongCount(), Capability = "automation.scripts" });
        if (await _permissionHandler.IsAuthorized(principal, "automation.schedules/read", null))
            overview.Metrics.Add(new OverviewMetric { Key = "schedules", Value = (await _scheduleService.GetAll()).LongCount(), Capability = "automation.schedules" });
        if (await _permissionHandler.IsAuthorized(principal, "automation.jobs/read", null))
        {
            // Take = 1 keeps the query small; only Total is used, and a null Total is reported as
            // 0.
            var recentJobs = await _jobDataService.GetJobs(new JobPagedViewModel { Take = 1, Skip = 0 });
            overview.Metrics.Add(new OverviewMetric { Key = "jobs", Value = recentJobs.Total ?? 0, Capability = "automation.jobs" });
        }
        return overview;
    }

    /// <summary>
    /// Requires files read or update access, then reports separately whether the caller may create,
    /// update or delete files. CanEdit comes from the editability helper, which is given the
    /// configuration, git sync, git settings, node name and database services, so permission and
    /// editability are separate flags.
    /// </summary>
    public override async Task<RepositoryState> GetRepositoryState(GetRepositoryStateRequest request, ServerCallContext context)
    {
        await RequireFilesReadOrUpdateAsync(context);
        var principal = context.GetHttpContext().User;
        var state = new RepositoryState
        {
            CanCreate = await _permissionHandler.IsAuthorized(principal, "settings.files/create", null),
            CanUpdate = await _permissionHandler.IsAuthorized(principal, "settings.files/update", null),
            CanDelete = await _permissionHandler.IsAuthorized(principal, "settings.files/delete", null),
            CanEdit = await AdminConsoleEditability.CanEditAsync(_configurationService, _gitSyncService, _gitSettingsService, _nodeNameService, _database),
            Licensed = _licenseService.IsLicensed(),
            MaximumUploadBytes = MaximumConfigurationUploadBytes
        };
        // Checked after all awaits so a call cancelled during the checks fails instead of
        // returning state.
        context.CancellationToken.ThrowIfCancellationRequested();
        return state;
    }

    public override async Task<ListConfigurationItemsResponse> ListConfigurationItems(ListConfigurationItemsRequest request, ServerCallContext context)
    {
        await RequireFilesAccessAsync("read", context);
        // allowEmpty lets an empty path through, so the listing can target the repository root.
        var relativePath = ConfigurationPath(request.Path, allowEmpty: true);
        ValidateRepositoryPath(relativePath);
        FileSystemItem[] items;
        try
        {
            items = ConfigurationFiles(context).ListItems(relativePath, false).ToArray();
        }
        catch (Exception error) when (error is not RpcException and not OperationCanceledException)
        {
            throw AdminGrpc.Invalid("ConfigurationPathInvalid");
        }
        context.CancellationToken.ThrowIfCancellationRequested();
        var response = new ListConfigurationItemsResponse();
        // Null names and paths become empty strings, paths use forward slashes, and Folder is the
        // inverse of IsLeaf.
        response.Items.Add(items.Select(item => new ConfigurationItem { Name = item.Name ?? "", Path = (item.FullName ?? "").Replace('\\', '/'), Folder = !item.IsLeaf }));
        return response;
    }

    /// <summary>
    /// Reads one file for editing. Content over MaximumConfigurationUploadBytes is refused with
    /// ResourceExhausted, so a file too large to save back is never handed out. The returned Etag
    /// is computed from the content, and SaveConfigurationFile takes it back as ExpectedEtag.
    /// </summary>
    public override async Task<ConfigurationFile> GetConfigurationFile(GetConfigurationFileRequest request, ServerCallContext context)
    {
        await RequireFilesAccessAsync("read", context);
        var path = ConfigurationPath(request.Path, allowEmpty: false);
        var fullPath = ValidateConfigurationFilePath(path);
        var item = await RunFileOperationAsync(() => ConfigurationFiles(context).GetFileContentAsync(EncodeValidatedPath(fullPath)));
        var content = item.Content ?? "";
        // The limit counts UTF-8 bytes, not characters: "é" is one character but two bytes.
        if (System.Text.Encoding.UTF8.GetByteCount(content) > MaximumConfigurationUploadBytes)
            throw new RpcException(new Status(StatusCode.ResourceExhausted, "ConfigurationFileTooLarge"));
        context.CancellationToken.ThrowIfCancellationRequested();
        return new ConfigurationFile
        {
            Name = item.Name ?? Path.GetFileName(path),
            Path = (item.FullName ?? path).Replace('\\', '/'),
            Content = content,
            Etag = ConfigurationChangeHash.ComputeETag(content)
        };
    }

    /// <summary>
    /// Writes file content in a fixed order: permission, editability, path, size, a PowerShell
    /// syntax check, then the write with the expected Etag. The size and syntax checks therefore
    /// run before the file system is touched.
    /// </summary>
    public override async Task<SaveConfigurationFileResponse> SaveConfigurationFile(SaveConfigurationFileRequest request, ServerCallContext context)
    {
        await RequireFilesAccessAsync("update", context);
        await EnsureFilesEditableAsync();
        var path = ConfigurationPath(request.Path, allowEmpty: false);
        var content = request.Content ?? "";
        var fullPath = ValidateConfigurationFilePath(path);
        if (System.Text.Encoding.UTF8.GetByteCount(content) > MaximumConfigurationUploadBytes)
            throw new RpcException(new Status(StatusCode.ResourceExhausted, "ConfigurationFileTooLarge"));
        if (IsPowerShellFile(fullPath))
        {
            // Parses without running anything. Only the first parse error's message is returned to
            // the client, and other file types skip this check.
            Parser.ParseInput(content, out _, out var parseErrors);
            if (parseErrors.Length > 0)
                throw AdminGrpc.Invalid(parseErrors[0].Message);
        }
        var etag = await RunFileOperationAsync(() => ConfigurationFiles(context).SetFileContentAsync(EncodeValidatedPath(fullPath), UserName(context), new FileSystemItem { FullName = fullPath, Name = Path.GetFileName(fullPath), IsLeaf = true, Content = content }, request.ExpectedEtag));
        // A null Etag from the write is reported as FailedPrecondition ConfigurationFileConflict,
        // and nothing is returned to the client.
        if (etag is null)
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "ConfigurationFileConflict"));
        context.CancellationToken.ThrowIfCancellationRequested();
        return new() { Etag = etag };
    }

    /// <summary>
    /// Creates an empty file, or a folder when request.Folder is set, which maps to IsLeaf = false.
    /// This needs create permission, not update.
    /// </summary>
    public override async Task<ConfigurationItemResponse> CreateConfigurationItem(CreateConfigurationItemRequest request, ServerCallContext context)
    {
        await RequireFilesAccessAsync("create", context);
        await EnsureFilesEditableAsync();
        var path = ConfigurationPath(request.Path, allowEmpty: false);
        var fullPath = ValidateConfigurationFilePath(path);
        await RunFileOperationAsync(() => ConfigurationFiles(context).NewFileSystemItemAsync(new FileSystemItem { FullName = EncodeValidatedPath(fullPath), Name = Path.GetFileName(fullPath), IsLeaf = !request.Folder }, UserName(context)));
        context.CancellationToken.ThrowIfCancellationRequested();
        return new();
    }

    /// <summary>
    /// Before deleting, EnsureNoFileSystemLinksInDirectory is run on the validated repository path.
    /// It is also run on the validated file path when the two differ under ordinal comparison, so
    /// both resolved locations are checked.
    /// </summary>
    public override async Task<ConfigurationItemResponse> DeleteConfigurationItem(DeleteConfigurationItemRequest request, ServerCallContext context)
    {
        await RequireFilesAccessAsync("delete", context);
        await EnsureFilesEditableAsync();
        var path = ConfigurationPath(request.Path, allowEmpty: false);
        var fullPath = ValidateConfigurationFilePath(path);
        var repositoryPath = ValidateRepositoryPath(path);
        EnsureNoFileSystemLinksInDirectory(repositoryPath);
        if (!string.Equals(repositoryPath, fullPath, StringComparison.Ordinal))
            EnsureNoFileSystemLinksInDirectory(fullPath);
        await RunFileOperationAsync(() => ConfigurationFiles(context).DeleteFileSystemItemAsync(EncodeValidatedPath(fullPath), UserName(context)));
        context.CancellationToken.ThrowIfCancellationRequested();
        return new();
    }

    /// <summary>
    /// Needs update permission, and both source and destination from TransferRequest must pass
    /// ValidateRepositoryPath before the move runs.
    /// </summary>
    public override async Task<ConfigurationItemResponse> MoveConfigurationItem(TransferConfigurationItemRequest request, ServerCallContext context)
    {
        await RequireFilesAccessAsync("update", context);
        await EnsureFilesEditableAsync();
        var transfer = TransferRequest(request);
        ValidateRepositoryPath(transfer.SourcePath);
        ValidateRepositoryPath(transfer.DestinationPath);
        await RunFileOperationAsync(() => ConfigurationFiles(context).MoveFileSystemItemAsync(transfer, UserName(context)));
        context.CancellationToken.ThrowIfCancellationRequested();
        return new();
    }

    /// <summary>
    /// Needs create permission, since it adds an item. Only the source is checked for file system
    /// links, because its contents are the ones read and duplicated.
    /// </summary>
    public override async Task<ConfigurationItemResponse> CopyConfigurationItem(TransferConfigurationItemRequest request, ServerCallContext context)
    {
        await RequireFilesAccessAsync("create", context);
        await EnsureFilesEditableAsync();
        var transfer = TransferRequest(request);
        var sourcePath = ValidateRepositoryPath(transfer.SourcePath);
        ValidateRepositoryPath(transfer.DestinationPath);
        EnsureNoFileSystemLinksInDirectory(sourcePath);
        await RunFileOperationAsync(() => ConfigurationFiles(context).CopyFileSystemItemAsync(transfer, UserName(context)));
        context.CancellationToken.ThrowIfCancellationRequested();
        return new();
    }

    /// <summary>
    /// Stores an uploaded file under a folder, where an empty folder means the repository root.
    /// </summary>
    public override async Task<ConfigurationItemResponse> UploadConfigurationFile(UploadConfigurationFileRequest request, ServerCallContext context)
    {
        await RequireFilesAccessAsync("create", context);
        await EnsureFilesEditableAsync();
        var folder = ConfigurationPath(request.Folder, allowEmpty: true);
        ValidateRepositoryPath(folder);
        var name = request.Name ?? "";
        // The name must be a bare file name: not blank, unchanged by GetFileName, and free of
        // slashes both as sent and after percent-decoding. "a%2Fb.ps1" decodes to "a/b.ps1" and is
        // refused.
        if (string.IsNullOrWhiteSpace(name) || name != Path.GetFileName(name) || name.Contains('/') || name.Contains('\\') || Uri.UnescapeDataString(name).IndexOfAny(['/', '\\']) >= 0)
            throw AdminGrpc.Invalid("ConfigurationPathInvalid");
        // Unlike the text paths, this check uses the raw byte length of the upload.
        if (request.Content.Length > MaximumConfigurationUploadBytes)
            throw new RpcException(new Status(StatusCode.ResourceExhausted, "ConfigurationUploadTooLarge"));
        var fullPath = ValidateConfigurationFilePath(ConfigurationPath(string.IsNullOrEmpty(folder) ? name : folder + "/" + name, allowEmpty: false));
        // The stream wraps a copy of the bytes, is not writable, and is disposed once the write
        // finishes.
        await using var stream = new MemoryStream(request.Content.ToByteArray(), false);
        await RunFileOperationAsync(() => ConfigurationFiles(context).WriteFileSystemItemAsync(EncodeValidatedPath(fullPath), UserName(context), stream, false));
        context.CancellationToken.ThrowIfCancellationRequested();
        return new();
    }

    /// <summary>
    /// Lists the entries of ReloadOptions, using Selection as the id the client sends back to
    /// ReloadConfiguration and a localized display name.
    /// </summary>
    public override async Task<ListConfigurationReloadOptionsResponse> ListConfigurationReloadOptions(ListConfigurationReloadOptionsRequest request, ServerCallContext context)
    {
        await RequireFilesReadOrUpdateAsync(context);
        var response = new ListConfigurationReloadOptionsResponse();
        response.Options.Add(ReloadOptions.Select(option => new ConfigurationReloadOption { Id = option.Selection, Name = _localizer[option.Name]! }));
        return response;
    }

    /// <summary>
    /// Runs one reload option chosen by id. An id with no matching entry is caught by the null Run
    /// check and returned as NotFound.
    /// </summary>
    public override async Task<ReloadConfigurationResponse> ReloadConfiguration(ReloadConfigurationRequest request, ServerCallContext context)
    {
        await RequireFilesAccessAsync("update", context);
        var option = ReloadOptions.FirstOrDefault(item => item.Selection == request.Id);
        if (option.Run is null)
            throw AdminGrpc.NotFound("Reload option");
        var name = _localizer[option.Name]!;
        var results = await option.Run(ConfigurationFiles(context), context.CancellationToken);
        // Only the first failed result is reported, as Aborted. Its own Error text is used when
        // present, or else the localized ConfigurationReloadFailed message.
        var failed = results.FirstOrDefault(result => !result.Success);
        if (failed is not null)
        {
            // For selection 1 the failed result's Type names the part that failed, falling back to
            // the option name. Other options always use the option name.
            var resultName = option.Selection == 1 ? failed.Type ?? name : name;
            throw new RpcException(new Status(StatusCode.Aborted, string.IsNullOrWhiteSpace(failed.Error) ? string.Format(_localizer["ConfigurationReloadFailed"]!, resultName) : failed.Error));
        }
        context.CancellationToken.ThrowIfCancellationRequested();
        return new() { Message = string.Format(_localizer["ConfigurationReloadComplete"]!, name) };
    }

    /// <summary>
    /// Needs read access and a license; the response comes from MapConfigurationChangesAsync.
    /// </summary>
    public override async Task<ConfigurationChanges> GetConfigurationChanges(GetConfigurationChangesRequest request, ServerCallContext context)
    {
        await RequireFilesAccessAsync("read", context);
        RequireLicense();
        return await MapConfigurationChangesAsync(context);
    }

    /// <summary>
    /// Switches this computer between Code edit mode (on) and Gui edit mode (off) after the
    /// license, change-tracking and auto-reload checks. Turning it on also reloads every pending
    /// group that has a non-blank key before the change list is returned.
    /// </summary>
    public override async Task<ConfigurationChanges> SetConfigurationAutoReload(SetConfigurationAutoReloadRequest request, ServerCallContext context)
    {
        await RequireFilesAccessAsync("update", context);
        RequireLicense();
        RequireChangeTracking();
        if (await AutoReloadDisabledAsync())
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "AutoReloadDisabledDescription"));
        // IComputerService is resolved from the request's service scope, not held by the class.
        var computers = context.GetHttpContext().RequestServices.GetRequiredService<IComputerService>();
        var computer = await computers.GetThisComputerAsync();
        computer.EditMode = request.Enabled ? EditMode.Code : EditMode.Gui;
        await computers.UpdateComputerAsync(computer);
        if (request.Enabled)
        {
            var tracker = ChangeTracker(context);
            // ToArray takes a snapshot, so the loop does not enumerate the tracker's own
            // collection while groups are being reloaded.
            foreach (var group in tracker.GetPendingGroups().ToArray())
            {
                if (!string.IsNullOrWhiteSpace(group.GroupKey))
                    await tracker.ReloadGroupAsync(group.GroupKey, context.CancellationToken);
            }
        }
        return await MapConfigurationChangesAsync(context);
    }

    /// <summary>
    /// Reloads a single pending change group by key and returns the updated change list. A blank
    /// key is refused before the tracker is called.
    /// </summary>
    public override async Task<ConfigurationChanges> ReloadConfigurationChangeGroup(ConfigurationChangeGroupRequest request, ServerCallContext context)
    {
        await RequireFilesAccessAsync("update", context);
        RequireLicense();
        RequireChangeTracking();
        if (string.IsNullOrWhiteSpace(request.Key))
            throw AdminGrpc.Invalid("Key.Required");
        await ChangeTracker(context).ReloadGroupAsync(request.Key, context.CancellationToken);
        return await MapConfigurationChangesAsync(context);
    }
}
