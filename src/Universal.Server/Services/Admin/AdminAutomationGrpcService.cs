/*
 * Exposes script administration over gRPC: paged listing, content search limited to scripts the
 * caller may read, choices for the script editor form, creating or updating a script under a field
 * mask, and deletion, with schedule calls forwarded to helper methods. The class keeps no mutable
 * state of its own; every call works through the injected services. SaveScript depends on a fixed
 * order of steps: editability, existence, read-only and path permission, revision and mask checks,
 * PowerShell parsing, field copying, defaults for new scripts, path resolution, a second
 * authorization on the final path, a duplicate-path check, and then persistence.
 */
using Hangfire.Storage;
using Hangfire.Storage.Monitoring;
using NCrontab;
using PowerShellUniversal;
using PowerShellUniversal.Configuration;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;
using V1 = Daldevel.PowerShellUniversal.Admin.V1;
using ITemplateService = PowerShellUniversal.Interfaces.ITemplateService;
using Grpc.Core;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminAutomationGrpcService : V1.AutomationService.AutomationServiceBase
{
    private readonly IModelService<Script> scriptService;
    private readonly IModelService<Schedule> scheduleService;
    /// <summary>
    /// Kept apart from scheduleService: this one is typed IScheduleService, while scheduleService
    /// is the model store for Schedule records.
    /// </summary>
    private readonly IScheduleService scheduleTriggerService;
    private readonly IClient client;
    private readonly IIdentityService identityService;
    private readonly IConfigurationService configurationService;
    private readonly IGitSyncService gitSyncService;
    private readonly IGitSettingsService gitSettingsService;
    private readonly INodeNameService nodeNameService;
    private readonly IDatabase database;
    private readonly IFolderService folderService;
    private readonly ITemplateService templateService;
    private readonly IGitService gitService;
    private readonly IPermissionHandler permissionHandler;
    private readonly AdminOperationRegistry operationRegistry;
    private readonly AdminJobGrpcService scriptRuns;
    /// <summary>
    /// Searched by SearchScriptContent, which only ever hands it scripts that have already passed
    /// CanReadScriptAsync.
    /// </summary>
    private readonly IScriptContentIndex contentIndex;
    /// <summary>
    /// This field and helpReader are nullable and default to null in the constructor, so any code
    /// that uses them has to handle their absence.
    /// </summary>
    private readonly ILicenseService? licenseService;
    private readonly IScriptBlockHelpReader? helpReader;

    public AdminAutomationGrpcService(
        IModelService<Script> scriptService,
        IModelService<Schedule> scheduleService,
        IScheduleService scheduleTriggerService,
        IClient client,
        IIdentityService identityService,
        IConfigurationService configurationService,
        IGitSyncService gitSyncService,
        IGitSettingsService gitSettingsService,
        INodeNameService nodeNameService,
        IDatabase database,
        IFolderService folderService,
        ITemplateService templateService,
        IGitService gitService,
        IPermissionHandler permissionHandler,
        AdminOperationRegistry operationRegistry,
        AdminJobGrpcService scriptRuns,
        IScriptContentIndex contentIndex,
        ILicenseService? licenseService = null,
        IScriptBlockHelpReader? helpReader = null)
    {
        this.scriptService = scriptService;
        this.scheduleService = scheduleService;
        this.scheduleTriggerService = scheduleTriggerService;
        this.client = client;
        this.identityService = identityService;
        this.configurationService = configurationService;
        this.gitSyncService = gitSyncService;
        this.gitSettingsService = gitSettingsService;
        this.nodeNameService = nodeNameService;
        this.database = database;
        this.folderService = folderService;
        this.templateService = templateService;
        this.gitService = gitService;
        this.permissionHandler = permissionHandler;
        this.operationRegistry = operationRegistry;
        this.scriptRuns = scriptRuns;
        this.contentIndex = contentIndex;
        this.licenseService = licenseService;
        this.helpReader = helpReader;
    }

    public override async Task<V1.ListScriptsResponse> ListScripts(V1.ListScriptsRequest request, Grpc.Core.ServerCallContext context)
    {
        // Scripts of one folder when folder_id is given, in path order, one page at a time.
        var scripts = (await scriptService.GetAll())
            .Where(script => string.IsNullOrEmpty(request.FolderId) || script.FolderId?.ToString() == request.FolderId)
            .OrderBy(x => x.FullPath).ToList();
        // As a worked example, with 25 matching scripts and a page of offset 20 and limit 10, 20 +
        // 10 is not below 25, so the continuation token is empty; with offset 0 the token would be
        // "10". TotalCount counts all matching scripts, not only the current page.
        var (offset, limit) = AdminGrpc.Page(request.Page);
        return new V1.ListScriptsResponse
        {
            Scripts = { scripts.Skip(offset).Take(limit).Select(script => Map(script, false)) },
            Page = new V1.PageInfo { TotalCount = scripts.Count, TotalCountIsExact = true, ContinuationToken = offset + limit < scripts.Count ? (offset + limit).ToString() : "" }
        };
    }

    public override async Task<V1.SearchScriptContentResponse> SearchScriptContent(V1.SearchScriptContentRequest request, Grpc.Core.ServerCallContext context)
    {
        // Fails fast if the call was cancelled before any scripts are loaded.
        context.CancellationToken.ThrowIfCancellationRequested();
        var result = new V1.SearchScriptContentResponse();
        // A blank or whitespace query returns an empty response without reading any scripts.
        if (string.IsNullOrWhiteSpace(request.Query))
        {
            return result;
        }

        var readableScripts = new List<Script>();
        var scripts = await scriptService.GetAll();
        // Sorting by path here also fixes the order of the response, because the result loop below
        // walks readableScripts in this same order.
        foreach (var script in scripts.OrderBy(script => script.FullPath))
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            // Authorization is awaited once per script, so the loop checks for cancellation on
            // each pass rather than once up front.
            if (await CanReadScriptAsync(script, context))
            {
                readableScripts.Add(script);
            }
        }

        var matches = await contentIndex.SearchAsync(readableScripts, request.Query, context.CancellationToken);
        // ToDictionary throws if two matches share a FullPath, so the index is expected to return
        // at most one match per script path; keys are compared ordinally, which is case-sensitive.
        var matchesByPath = matches.ToDictionary(match => match.FullPath, StringComparer.Ordinal);
        foreach (var script in readableScripts)
        {
            // Scripts without a FullPath can never be matched and are skipped, so each script
            // contributes at most one line to the response.
            if (script.FullPath is not null && matchesByPath.TryGetValue(script.FullPath, out var match))
            {
                result.Matches.Add(new V1.ScriptContentSearchMatch { ScriptId = script.Id.ToString(), LineNumber = match.LineNumber, Line = match.Line });
            }
        }

        return result;
    }

    /// <summary>
    /// Reading requires two grants. The first is the script's Resource with backslashes turned into
    /// slashes plus "/read"; for example, a Resource of "automation.scripts.Ops\a.ps1" becomes
    /// "automation.scripts.Ops/a.ps1/read". The second is the script's own ReadPermission, when one
    /// is set.
    /// </summary>
    private async Task<bool> CanReadScriptAsync(Script script, Grpc.Core.ServerCallContext context)
    {
        // A script without a Resource is treated as unreadable rather than open to everyone.
        if (string.IsNullOrWhiteSpace(script.Resource))
        {
            return false;
        }

        if (!await IsScriptPermissionAuthorizedAsync(context, $"{script.Resource.Replace('\\', '/')}/read"))
        {
            return false;
        }

        return string.IsNullOrWhiteSpace(script.ReadPermission)
            || await IsScriptPermissionAuthorizedAsync(context, script.ReadPermission.Replace('\\', '/'));
    }

    /// <summary>
    /// The user is taken from the HttpContext behind the gRPC call, so this only works on calls
    /// served over ASP.NET Core hosting.
    /// </summary>
    private async Task<bool> IsScriptPermissionAuthorizedAsync(Grpc.Core.ServerCallContext context, string permission)
        => await permissionHandler.IsAuthorized(context.GetHttpContext().User, permission);

    public override async Task<V1.Script> GetScript(V1.GetScriptRequest request, Grpc.Core.ServerCallContext context)
    {
        var script = await scriptService.Get(new LongRequest(AdminGrpc.ParseId(request.Id, "id")));
        // Content is returned only when the request asks for it; an unknown id becomes a NotFound
        // status.
        return script is null ? throw AdminGrpc.NotFound("Script") : Map(script, request.IncludeContent);
    }

    /// <summary>
    /// All data is read synchronously, so the method returns an already completed task.
    /// </summary>
    public override Task<V1.ScriptFormOptions> GetScriptFormOptions(V1.GetScriptFormOptionsRequest request, Grpc.Core.ServerCallContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        var options = new V1.ScriptFormOptions();
        // Lists only writable folders that have a path, sorted without regard to case.
        options.Folders.Add(folderService.GetScriptFolders(null, true, true)
            .Where(folder => !folder.ReadOnly && !string.IsNullOrWhiteSpace(folder.Path))
            .Select(folder => folder.Path!)
            .Order(StringComparer.OrdinalIgnoreCase));
        options.Environments.Add(database.Get<ExecutionEnvironment>()
            .Where(environment => !environment.Disabled && !string.IsNullOrWhiteSpace(environment.Name))
            .Select(environment => environment.Name!)
            .Order(StringComparer.OrdinalIgnoreCase));

        // Credentials are PSCredential variables that allow run-as. A variable with no roles is
        // offered to everyone; otherwise the caller must hold one of its roles, and roles are
        // compared without regard to case through this set.
        var userRoles = context.GetHttpContext().User.GetRoles().ToHashSet(StringComparer.OrdinalIgnoreCase);
        options.Credentials.Add(database.Get<Variable>()
            .Where(variable => variable.Type == "PSCredential"
                               && !variable.DisableRunAsSupport
                               && (variable.Roles is null || !variable.Roles.Any() || variable.Roles.Any(userRoles.Contains)))
            .Select(variable => variable.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name)));
        options.Roles.Add(database.Get<Role>().Select(role => role.Name).Where(name => !string.IsNullOrWhiteSpace(name)));
        options.Tags.Add(database.Get<Tag>().Select(tag => tag.Name).Where(name => !string.IsNullOrWhiteSpace(name)));

        // Branch names are offered only while git sync is enabled; otherwise the list stays empty.
        if (gitSyncService.IsEnabled)
        {
            options.Branches.Add(gitService.GetBranches(false).Select(branch => branch.Name));
        }

        // A template without content is sent with an empty string, because protobuf string fields
        // cannot carry null.
        options.Templates.Add(templateService.GetTemplates(ResourceType.Script)
            .Where(template => !string.IsNullOrWhiteSpace(template.Name))
            .Select(template => new V1.ScriptTemplate { Name = template.Name, Content = template.Content ?? string.Empty }));
        return Task.FromResult(options);
    }

    public override async Task<V1.Script> SaveScript(V1.SaveScriptRequest request, Grpc.Core.ServerCallContext context)
    {
        // Both the script and its resource block are required; missing either one raises
        // ArgumentNullException before any check runs.
        ArgumentNullException.ThrowIfNull(request.Script);
        ArgumentNullException.ThrowIfNull(request.Script.Resource);
        context.CancellationToken.ThrowIfCancellationRequested();
        await EnsureEditableAsync();

        // An id of 0 means a new script is being created; any other id must name a stored script,
        // or the call fails with NotFound.
        var id = ParseOptionalId(request.Script.Resource.Id);
        var existing = id == 0 ? null : await scriptService.Get(new LongRequest(id));
        if (id != 0 && existing is null)
        {
            throw AdminGrpc.NotFound("Script");
        }

        if (existing?.ReadOnly == true)
        {
            throw new Grpc.Core.RpcException(new Grpc.Core.Status(Grpc.Core.StatusCode.PermissionDenied, "This script is read-only."));
        }

        var resourceAccess = existing?.FullPath ?? (string.IsNullOrWhiteSpace(request.Script.FolderPath) ? null : request.Script.FolderPath.TrimEnd('\\', '/') + "/*");
        if (!string.IsNullOrWhiteSpace(resourceAccess))
        {
            var permission = $"automation.scripts.{resourceAccess.Replace('\\', '/').Trim('/')}/{(existing is null ? "create" : "update")}";
            if (!await permissionHandler.IsAuthorized(context.GetHttpContext().User, permission))
            {
                throw new Grpc.Core.RpcException(new Grpc.Core.Status(Grpc.Core.StatusCode.PermissionDenied, "PermissionDenied"));
            }
        }

        // New scripts pass null as the current revision; for an existing script the expected
        // revision is compared with Revision(existing).
        CheckRevision(request.ExpectedRevision, existing is null ? null : Revision(existing));
        EnsureUpdateMask(existing, request.UpdateMask);
        var name = existing?.FullPath ?? request.Script.Resource.Name;
        var extension = Path.GetExtension(name);
        // Only plain PowerShell content is parsed, meaning no module and an extension of .ps1,
        // .psm1, .psd1 or none, and only when content is being written and is not blank. The
        // extension comes from the stored path when one exists, so a rename in the same request is
        // checked against the old name's extension.
        if (string.IsNullOrWhiteSpace(request.Script.Module)
            && (string.IsNullOrEmpty(extension)
                || extension.Equals(".ps1", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".psm1", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".psd1", StringComparison.OrdinalIgnoreCase))
            && ShouldUpdate(existing, request.UpdateMask, "content")
            && !string.IsNullOrWhiteSpace(request.Script.Content))
        {
            System.Management.Automation.Language.Parser.ParseInput(request.Script.Content, out _, out var parseErrors);
            // Only the first parse error is reported, as an invalid-argument status.
            if (parseErrors.Length > 0) throw AdminGrpc.Invalid(parseErrors[0].Message);
        }

        // Captured before any field is overwritten, so the update branch further down can tell
        // whether this request removed a module binding.
        var hadModule = !string.IsNullOrWhiteSpace(existing?.Module);
        // For an update, the stored instance is changed in place, and UpdateAsync later receives
        // that same object.
        var model = existing ?? new Script();
        if (ShouldUpdate(existing, request.UpdateMask, "resource.name"))
        {
            // A module-backed script is named "Module\Command" instead of using the resource name.
            name = string.IsNullOrWhiteSpace(request.Script.Module) ? request.Script.Resource.Name : $"{request.Script.Module}\\{request.Script.Command}";
            if (string.IsNullOrWhiteSpace(name))
            {
                throw AdminGrpc.Invalid("A script name is required.");
            }

            // A new plain script without an extension gets ".ps1" added, so "Report" becomes
            // "Report.ps1".
            if (existing is null && string.IsNullOrWhiteSpace(Path.GetExtension(name)) && string.IsNullOrWhiteSpace(request.Script.Module))
            {
                name += ".ps1";
            }

            // For a plain script, Name holds only the file name while FullPath keeps the whole
            // requested name; a module-backed script keeps "Module\Command" in both.
            model.Name = string.IsNullOrWhiteSpace(request.Script.Module) ? Path.GetFileName(name) : name;
            model.FullPath = name;
        }

        // Each field is copied only when ShouldUpdate allows it for this mask, so fields left out
        // of the mask keep their stored values on an update.
        if (ShouldUpdate(existing, request.UpdateMask, "description")) model.Description = request.Script.Description;
        if (ShouldUpdate(existing, request.UpdateMask, "content")) model.Content = request.Script.Content;
        if (ShouldUpdate(existing, request.UpdateMask, "documentation")) model.Documentation = request.Script.Documentation;
        // Blank environment, module and command values are stored as null rather than as empty
        // strings.
        if (ShouldUpdate(existing, request.UpdateMask, "environment")) model.Environment = string.IsNullOrWhiteSpace(request.Script.Environment) ? null : request.Script.Environment;
        if (ShouldUpdate(existing, request.UpdateMask, "disabled")) model.DisableManualInvocation = request.Script.Disabled;
        if (ShouldUpdate(existing, request.UpdateMask, "tags")) model.Tags = request.Script.Tags.ToList();
        if (ShouldUpdate(existing, request.UpdateMask, "folder_id")) model.FolderId = ParseNullableId(request.Script.FolderId);
        if (ShouldUpdate(existing, request.UpdateMask, "module")) model.Module = string.IsNullOrWhiteSpace(request.Script.Module) ? null : request.Script.Module;
        if (ShouldUpdate(existing, request.UpdateMask, "command")) model.Command = string.IsNullOrWhiteSpace(request.Script.Command) ? null : request.Script.Command;
        if (ShouldUpdate(existing, request.UpdateMask, "max_history")) model.MaxHistory = request.Script.MaxHistory;
        if (ShouldUpdate(existing, request.UpdateMask, "available_in_branches")) model.AvailableInBranch = request.Script.AvailableInBranches.ToList();
        if (ShouldUpdate(existing, request.UpdateMask, "concurrent_jobs")) model.ConcurrentJobs = request.Script.ConcurrentJobs;
        if (ShouldUpdate(existing, request.UpdateMask, "credential")) model.Credential = request.Script.Credential;
        if (ShouldUpdate(existing, request.UpdateMask, "execution_roles")) model.ExecutionRole = request.Script.ExecutionRoles.ToList();
        if (ShouldUpdate(existing, request.UpdateMask, "discard_pipeline")) model.DiscardPipeline = request.Script.DiscardPipeline;
        if (ShouldUpdate(existing, request.UpdateMask, "archive_job_after_completion")) model.ArchiveJobAfterCompletion = request.Script.ArchiveJobAfterCompletion;
        if (ShouldUpdate(existing, request.UpdateMask, "retry_limit")) model.RetryLimit = request.Script.RetryLimit;
        if (ShouldUpdate(existing, request.UpdateMask, "time_out")) model.TimeOut = request.Script.TimeOut;
        if (ShouldUpdate(existing, request.UpdateMask, "working_directory")) model.WorkingDirectory = request.Script.WorkingDirectory;
        if (ShouldUpdate(existing, request.UpdateMask, "roles")) model.Role = request.Script.Roles.ToList();
        if (ShouldUpdate(existing, request.UpdateMask, "portal_output_type")) model.PortalOutputType = ParseEnum<PortalOutputType>(request.Script.PortalOutputType);
        if (ShouldUpdate(existing, request.UpdateMask, "portal_behavior")) model.PortalBehavior = ParseEnum<ScriptPortalBehavior>(request.Script.PortalBehavior);
        if (ShouldUpdate(existing, request.UpdateMask, "portal_open_in_new_window")) model.PortalOpenInNewWindow = request.Script.PortalOpenInNewWindow;
        if (ShouldUpdate(existing, request.UpdateMask, "portal_leave_form")) model.PortalLeaveForm = request.Script.PortalLeaveForm;
        if (ShouldUpdate(existing, request.UpdateMask, "display_output_on_execute")) model.DisplayOutputOnExecute = request.Script.DisplayOutputOnExecute;
        if (ShouldUpdate(existing, request.UpdateMask, "icon")) model.Icon = request.Script.Icon;
        // This block runs after the folder_id step, so when both fields are in the mask the folder
        // found by path decides FolderId.
        if (ShouldUpdate(existing, request.UpdateMask, "folder_path"))
        {
            model.FolderPath = request.Script.FolderPath;
            // The folder is matched by its exact path. An unknown path is rejected, a read-only
            // folder is denied, and an empty path clears both Folder and FolderId.
            model.Folder = string.IsNullOrWhiteSpace(model.FolderPath)
                ? null
                : database.GetTable<Folder>().FirstOrDefault(folder => folder.Path == model.FolderPath) ?? throw AdminGrpc.Invalid("The folder does not exist.");
            if (model.Folder?.ReadOnly == true) throw new Grpc.Core.RpcException(new Grpc.Core.Status(Grpc.Core.StatusCode.PermissionDenied, "The folder is read-only."));
            model.FolderId = model.Folder?.Id;
        }

        if (existing is null)
        {
            // On creation, a module-backed script must name a command, and its name and path are
            // rebuilt from module and command whatever the mask contained.
            if (!string.IsNullOrWhiteSpace(model.Module))
            {
                if (string.IsNullOrWhiteSpace(model.Command)) throw AdminGrpc.Invalid("A command is required.");
                model.Name = $"{model.Module}\\{model.Command}";
                model.FullPath = model.Name;
            }
            else
            {
                // Blank content on creation is replaced with a placeholder comment; any other
                // content is trimmed.
                model.Content = string.IsNullOrWhiteSpace(model.Content) ? "# Script contents" : model.Content.Trim();
                if (!string.IsNullOrWhiteSpace(model.FolderPath))
                {
                    // Path.Combine uses the platform separator, so folder "Ops" and name "a.ps1"
                    // give "Ops/a.ps1" on Linux and "Ops\a.ps1" on Windows.
                    model.FullPath = Path.Combine(model.FolderPath, model.Name ?? throw AdminGrpc.Invalid("A script name is required."));
                }
            }
            // Only new scripts are stamped with the creating identity and a UTC creation time.
            model.Identity = await identityService.GetIdentityAsync();
            model.CreatedTime = DateTime.UtcNow;
        }
        else if (string.IsNullOrWhiteSpace(model.Module) && hadModule && ShouldUpdate(existing, request.UpdateMask, "module") && string.IsNullOrWhiteSpace(model.Content))
        {
            model.Content = "# Script contents";
        }

        // Runs after every field has been applied, so the check covers the final folder and file
        // name.
        if (!await ScriptPathResolver.TryResolveAsync(database, model))
        {
            throw AdminGrpc.Invalid("Script folder or file name is invalid.");
        }

        // Updates are authorized a second time against the resolved path, so a rename or move also
        // needs update rights at the new location.
        if (existing is not null && !await IsScriptAuthorizedAsync(model, "update", context))
        {
            throw new Grpc.Core.RpcException(new Grpc.Core.Status(Grpc.Core.StatusCode.PermissionDenied, "PermissionDenied"));
        }

        var scripts = await scriptService.GetAll();
        // Paths are compared without regard to case, and the script being saved is excluded by its
        // Id.
        if (scripts.Any(script => script.Id != model.Id && string.Equals(script.FullPath, model.FullPath, StringComparison.OrdinalIgnoreCase)))
        {
            throw AdminGrpc.Invalid("A script with this path already exists.");
        }

        var saved = existing is null ? await scriptService.CreateAsync(model) : await scriptService.UpdateAsync(model);
        // Returns the saved script with its content included.
        return Map(saved, true);
    }

    /// <summary>
    /// Builds the permission from the script path. With no path it checks
    /// "automation.scripts/{access}"; otherwise "Ops\a.ps1" with "update" becomes
    /// "automation.scripts.Ops/a.ps1/update".
    /// </summary>
    private Task<bool> IsScriptAuthorizedAsync(Script script, string access, Grpc.Core.ServerCallContext context)
    {
        if (string.IsNullOrWhiteSpace(script.FullPath))
        {
            return permissionHandler.IsAuthorized(context.GetHttpContext().User, $"automation.scripts/{access}");
        }

        // Absolute paths are denied outright rather than mapped to a permission name.
        if (Path.IsPathFullyQualified(script.FullPath))
        {
            return Task.FromResult(false);
        }

        // Empty segments are dropped, so "Ops//a.ps1" is checked the same as "Ops/a.ps1".
        var segments = script.FullPath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Any segment that is "." or "..", is rooted, or contains a colon makes the check return
        // false.
        if (segments.Length == 0 || segments.Any(segment => segment is "." or ".." || Path.IsPathRooted(segment) || segment.Contains(':')))
        {
            return Task.FromResult(false);
        }

        return permissionHandler.IsAuthorized(context.GetHttpContext().User, $"automation.scripts.{string.Join('/', segments)}/{access}");
    }

    public override async Task<V1.DeleteResourceResponse> DeleteScript(V1.DeleteResourceRequest request, Grpc.Core.ServerCallContext context)
    {
        // Checks run in a set order: editability, existence, read-only, then revision. The delete
        // happens only after all of them pass.
        context.CancellationToken.ThrowIfCancellationRequested();
        await EnsureEditableAsync();
        var script = await scriptService.Get(new LongRequest(AdminGrpc.ParseId(request.Id, "id")));
        if (script is null) throw AdminGrpc.NotFound("Script");
        if (script.ReadOnly) throw new Grpc.Core.RpcException(new Grpc.Core.Status(Grpc.Core.StatusCode.PermissionDenied, "This script is read-only."));
        CheckRevision(request.ExpectedRevision, Revision(script));
        await scriptService.DeleteAsync(script);
        return new V1.DeleteResourceResponse { Deleted = true };
    }

    public override async Task<V1.ListSchedulesResponse> ListSchedules(V1.ListSchedulesRequest request, Grpc.Core.ServerCallContext context) => await ListScriptSchedulesAsync(request, context);
    /// <summary>
    /// The schedule must exist and pass the "read" check inside RequireScheduleAsync before it is
    /// projected into the response.
    /// </summary>
    public override async Task<V1.Schedule> GetSchedule(V1.GetScheduleRequest request, Grpc.Core.ServerCallContext context) => await ProjectScheduleAsync(await RequireScheduleAsync(request.Id, "read", context), context, true);
    public override async Task<V1.Schedule> SaveSchedule(V1.SaveScheduleRequest request, Grpc.Core.ServerCallContext context) => await SaveScriptScheduleAsync(request, context);
}
