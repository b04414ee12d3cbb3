/*
 * Serves the portal side of the admin gRPC API: it reports the caller's portal session and landing
 * route, lists the resources they can open, describes and runs scripts, and returns job history,
 * results, live output and prompt replies. Access checks are layered. Identity resolution comes
 * first, then the portal-wide role gate, then per-script branch, role-or-tag and
 * execute-permission checks, and last the job ownership rules. Job execution, parameter handling
 * and output reading are handed to the shared job service once the checks pass. Private helpers
 * also build page and widget runtime definitions from stored or file-based XAML and script, and
 * open security scopes for them.
 */
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text;
using System.Xml;
using System.Linq.Expressions;
using System.IO;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Daldevel.PowerShellUniversal.Admin;
using PowerShellUniversal;
using PowerShellUniversal.Authentication;
using PowerShellUniversal.Configuration;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using PowerShellUniversal.Utilities;
using UniversalAutomation;
using V1 = Daldevel.PowerShellUniversal.Admin.V1;
using PortalXamlValidator = Daldevel.PowerShellUniversal.Admin.PortalXamlValidator;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminPortalGrpcService(IDatabase database,
    IIdentityService identityService,
    IPortalResourceService resources,
    IGitBranchFilterService branches,
    IPermissionHandler permissions,
    IIntegratedRequestContextAccessor securityContexts,
    IIntegratedAuthCache authCache,
    IConfigurationService configuration,
    IConfigurationPersistencePolicy persistence,
    IFileService fileService,
    PortalPageSessionManager pageSessions,
    ILogger<AdminPortalGrpcService> logger,
    AdminJobGrpcService jobs,
    AdminPortalTableCache tables)
    : V1.PortalExperienceService.PortalExperienceServiceBase
{
    /// <summary>
    /// Each primary-constructor parameter is kept in a readonly field, so every handler uses the
    /// same injected services for the lifetime of this instance.
    /// </summary>
    private readonly IDatabase _database = database;
    private readonly IIdentityService _identityService = identityService;
    private readonly IPortalResourceService _resources = resources;
    private readonly IGitBranchFilterService _branches = branches;
    private readonly IPermissionHandler _permissions = permissions;
    private readonly IIntegratedRequestContextAccessor _securityContexts = securityContexts;
    private readonly IIntegratedAuthCache _authCache = authCache;
    private readonly IConfigurationService _configuration = configuration;
    private readonly IConfigurationPersistencePolicy _persistence = persistence;
    private readonly IFileService _fileService = fileService;
    private readonly PortalPageSessionManager _pageSessions = pageSessions;
    private readonly ILogger<AdminPortalGrpcService> _logger = logger;
    private readonly AdminJobGrpcService _jobs = jobs;
    private readonly AdminPortalTableCache _tables = tables;

    /// <summary>
    /// Only an identity is required here, not portal availability. A caller who is barred from the
    /// portal still gets a session whose Available flag is false, instead of an error.
    /// </summary>
    public override async Task<V1.PortalSession> GetSession(V1.GetPortalSessionRequest request, ServerCallContext context)
    {
        await RequireIdentityAsync(context);
        var caller = Roles(context);
        var settings = _database.GetTable<Settings>().FirstOrDefault();
        // Role names are matched against the caller's role list with the list's default,
        // case-sensitive comparison, and a null role name is compared as an empty string.
        var role = _database.GetTable<Role>().Get().Where(item => caller.Contains(item.Name ?? "")).ToArray();
        // Admin access is granted by any of the four built-in role names or by any matched role
        // flagged BuiltIn.
        var hasAdmin = caller.Contains("Administrator") || caller.Contains("Operator") || caller.Contains("Reader") || caller.Contains("Executor") || role.Any(item => item.BuiltIn);
        // The matched role with the highest Priority that has a DefaultRoute wins. Without one,
        // the route falls back to "/admin" for admin-capable callers and "/portal" otherwise.
        var route = role.Where(item => item.DefaultRoute != null).OrderByDescending(item => item.Priority).FirstOrDefault()?.DefaultRoute ?? (hasAdmin ? "/admin" : "/portal");
        // Leading dots and slashes are stripped so "./portal/x" and "/portal/x" both become
        // "portal/x". That value yields UsePortal true and DefaultPath "./portal/x". A route of
        // "/admin" yields UsePortal false and DefaultPath "./portal".
        var normalized = route.TrimStart('.', '/');
        var usePortal = normalized.Equals("portal", StringComparison.OrdinalIgnoreCase) || normalized.StartsWith("portal/", StringComparison.OrdinalIgnoreCase);
        _logger.LogDebug("Portal sign-in route {Route} resolved for roles {Roles}.", route, string.Join(", ", caller));
        var branding = _database.GetTable<Branding>().FirstOrDefault();
        return new V1.PortalSession
        {
            UsePortal = usePortal,
            Available = PortalAvailable(settings, caller),
            CanUseAdmin = hasAdmin,
            DefaultPath = usePortal ? "./" + normalized : "./portal",
            Title = branding?.PortalTitle ?? "PowerShell Universal Portal",
            MaintenanceBanner = settings?.MaintenanceBannerPortalEnabled == true ? string.Join("\n", new[] { settings.MaintenanceBannerTitle, settings.MaintenanceBannerMessage }.Where(value => !string.IsNullOrWhiteSpace(value))) : "",
            MaintenanceLink = settings?.MaintenanceBannerPortalEnabled == true ? settings.MaintenanceBannerLink ?? "" : "",
            MaintenanceLinkText = settings?.MaintenanceBannerLinkText ?? ""
        };
    }

    public override async Task<V1.ListPortalResourcesResponse> ListResources(V1.ListPortalResourcesRequest request, ServerCallContext context)
    {
        await RequirePortalAsync(context);
        var response = new V1.ListPortalResourcesResponse();
        // A blank tag or search is passed as null, and results are filtered by the caller's roles.
        foreach (var resource in _resources.GetResources(EmptyToNull(request.Tag), EmptyToNull(request.Search), Roles(context)))
        {
            // For script resources, the client id is the database script id found from the link
            // path after "./portal/scripts/". It is an empty string when no script matches. Other
            // resource kinds use their title as the id.
            var id = resource.Tag == "Script"
                ? _database.Scripts.GetScript(resource.Link?["./portal/scripts/".Length..])?.Id.ToString() ?? ""
                : resource.Title ?? "";
            response.Resources.Add(new V1.PortalResourceItem
            {
                Id = id,
                Kind = resource.Tag ?? "",
                Title = resource.Title ?? "",
                Description = resource.Description ?? "",
                Link = ResourceLink(resource),
                NewWindow = resource.NewWindow,
                Icon = string.IsNullOrWhiteSpace(resource.Icon) ? "" : AdminMenuIcons.GetPath(resource.Icon)
            });
        }
        return response;
    }

    public override async Task<V1.PortalScriptDetails> GetScript(V1.GetPortalScriptRequest request, ServerCallContext context)
    {
        await RequirePortalAsync(context);
        // Client paths use forward slashes, while stored FullPath values use backslashes, so the
        // path is converted before lookup. A non-blank Path takes precedence over Id.
        var path = request.Path.Replace('/', '\\');
        var id = string.IsNullOrWhiteSpace(request.Path)
            ? request.Id
            : (await _database.Scripts.FirstOrDefaultAsync(item => item.FullPath == path))?.Id.ToString() ?? throw AdminGrpc.NotFound("Script");
        // Authorization happens here, after resolution, so a path lookup that finds nothing
        // reports NotFound before any permission check runs.
        var script = await RequireScriptAsync(id, context);
        var identity = await RequireIdentityAsync(context);
        // Only LastRun behaviours need a previous job. LastRunForUser limits the search to the
        // caller's own jobs, while LastRun considers any user's portal job.
        var behaviorUsesLastRun = script.PortalBehavior is ScriptPortalBehavior.LastRun or ScriptPortalBehavior.LastRunForUser;
        var lastJob = behaviorUsesLastRun
            ? await LastJobAsync(script, script.PortalBehavior == ScriptPortalBehavior.LastRunForUser ? identity.Id : null)
            : null;
        // Initial form options are resolved with no parameter values and an empty parameter set
        // name.
        var options = await _jobs.GetPortalParametersAsync(script, [], "", context);
        return new V1.PortalScriptDetails
        {
            Id = script.Id.ToString(),
            Name = script.Name ?? "",
            Description = script.Description ?? "",
            Documentation = script.Documentation ?? "",
            Behavior = (int)script.PortalBehavior,
            OutputType = (int)script.PortalOutputType,
            LeaveForm = script.PortalLeaveForm,
            DisplayOutputOnExecute = script.DisplayOutputOnExecute,
            Options = options,
            LastJobId = lastJob?.Id.ToString() ?? ""
        };
    }

    public override async Task<V1.JobRunOptions> ResolveParameters(V1.ScriptRunParametersRequest request, ServerCallContext context)
    {
        // RequireScriptAsync performs the full portal, branch, role and permission check before
        // the request reaches the job service.
        var script = await RequireScriptAsync(request.ScriptId, context);
        return await _jobs.GetPortalParametersAsync(script, request.Parameters, request.ParameterSet, context);
    }

    public override async Task<V1.UploadJobParameterResponse> UploadParameter(V1.UploadScriptParameterRequest request, ServerCallContext context)
    {
        var script = await RequireScriptAsync(request.ScriptId, context);
        return await _jobs.UploadPortalParameterAsync(script, request, context);
    }

    public override async Task<V1.RerunJobResponse> RunScript(V1.RunScriptRequest request, ServerCallContext context)
    {
        var script = await RequireScriptAsync(request.ScriptId, context);
        // A missing Options message is rejected as invalid input before anything runs.
        return await _jobs.RunPortalScriptAsync(script, request.Options ?? throw AdminGrpc.Invalid("job.missing_run_options"), context);
    }

    public override async Task<V1.ListJobsResponse> ListHistory(V1.ListPortalHistoryRequest request, ServerCallContext context)
    {
        var identity = await RequirePortalAsync(context);
        // One row more than the page size is fetched so the presence of a further page can be
        // detected without a count query. For example, with skip 0 and take 20, getting 21 rows
        // sets the token to "20" and returns 20 jobs.
        var (skip, take) = AdminGrpc.Page(request.Page);
        var jobs = (await _database.GetTable<Job>().PageAsync(
            job => job.Identity != null && job.Identity.Id == identity.Id && job.Source == JobSource.Portal,
            job => job.Id, default(OrderDirection), skip, take + 1)).ToArray();
        var response = new V1.ListJobsResponse
        {
            Page = new V1.PageInfo { ContinuationToken = jobs.Length > take ? (skip + take).ToString() : "" }
        };
        response.Jobs.Add(jobs.Take(take).Select(AdminJobGrpcService.MapPortalJob));
        return response;
    }

    public override async Task<V1.PortalResult> GetResult(V1.GetPortalResultRequest request, ServerCallContext context)
    {
        var (job, script) = await RequireResultAsync(request.JobId, request.ScriptId, context, true);
        // Warning counts as a failure here, together with Failed, Canceled, TimedOut and Error.
        var failed = job.Status is JobStatus.Failed or JobStatus.Canceled or JobStatus.TimedOut or JobStatus.Warning or JobStatus.Error;
        var result = new V1.PortalResult
        {
            Job = AdminJobGrpcService.MapPortalJob(job),
            OutputType = (int)script.PortalOutputType,
            Error = failed
                ? !string.IsNullOrWhiteSpace(job.StatusDescription) ? job.StatusDescription
                    : !string.IsNullOrWhiteSpace(job.Output) ? job.Output : "PortalScriptError"
                : ""
        };
        result.Prompt = await _jobs.GetPortalPromptAsync(job);
        // Table rows are attached only once the job has finished, since the table snapshot is
        // built from completed output.
        if (script.PortalOutputType == PortalOutputType.Table && JobStatusExtension.IsFinished(job.Status))
        {
            await AddTableAsync(result, job, request.Page, context.CancellationToken);
        }
        return result;
    }

    public override async Task<V1.ReadJobOutputResponse> ReadOutput(V1.ReadPortalOutputRequest request, ServerCallContext context)
    {
        var output = request.Output ?? throw AdminGrpc.Invalid("Output request is required.");
        // The fourth argument is true, so another user's job is readable only when it is the
        // script's shared last run.
        var (job, script) = await RequireResultAsync(output.JobId, request.ScriptId, context, true);
        // Output is readable when the script's output type is Text. It is also readable while a
        // job that displays output on execute is still running. Every other case is denied.
        if (script.PortalOutputType != PortalOutputType.Text && (!script.DisplayOutputOnExecute || JobStatusExtension.IsFinished(job.Status)))
        {
            throw Denied();
        }
        // The request may identify the job by run id, so it is rewritten to the numeric job id
        // before the job service reads it.
        output.JobId = job.Id.ToString();
        return await _jobs.ReadJobOutput(output, context);
    }

    public override async Task<V1.PortalPromptResponse> RespondToPrompt(V1.RespondToJobPromptRequest request, ServerCallContext context)
    {
        // No script id is supplied and sharing is disabled, so only the job's owner or an
        // Administrator can answer a prompt.
        await RequireResultAsync(request.JobId, "", context, false);
        await _jobs.RespondToJobPrompt(request, context);
        return new V1.PortalPromptResponse();
    }

    /// <summary>
    /// The integrated request context is preferred when it carries a stored identity with a
    /// positive id. Otherwise the HTTP principal must be authenticated. An unauthenticated caller
    /// gets Unauthenticated, while an authenticated caller with no resolvable identity gets
    /// PermissionDenied.
    /// </summary>
    private async Task<Identity> RequireIdentityAsync(ServerCallContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        var identity = _securityContexts.Current?.Identity;
        if (identity != null && identity.Id > 0)
        {
            return identity;
        }
        if (context.GetHttpContext().User.Identity?.IsAuthenticated != true)
        {
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Unauthenticated"));
        }
        return await _identityService.GetIdentityAsync() ?? throw Denied();
    }

    private async Task<Identity> RequirePortalAsync(ServerCallContext context)
    {
        var identity = await RequireIdentityAsync(context);
        if (!PortalAvailable(_database.GetTable<Settings>().FirstOrDefault(), Roles(context)))
        {
            throw Denied();
        }
        return identity;
    }

    /// <summary>
    /// No settings, or an empty PortalRole list, admits everyone unless the portal is disabled.
    /// Otherwise one case-insensitive role match is required. For example, PortalRole
    /// ["PortalUsers"] admits a caller with "portalusers".
    /// </summary>
    private static bool PortalAvailable(Settings? settings, List<string> roles) =>
        settings?.PortalDisabled != true
        && (settings == null || settings.PortalRole?.Any() != true
            || settings.PortalRole.Any(role => roles.Contains(role, StringComparer.OrdinalIgnoreCase)));

    private async Task<Script> RequireScriptAsync(string id, ServerCallContext context)
    {
        await RequirePortalAsync(context);
        // The id is parsed before lookup, so a malformed id fails in parsing rather than returning
        // NotFound.
        var scriptId = AdminGrpc.ParseId(id, "id");
        var script = await _database.Scripts.FirstOrDefaultAsync(item => item.Id == scriptId) ?? throw AdminGrpc.NotFound("Script");
        var roles = Roles(context);
        // The result is the set of tag names whose roles include any of the caller's roles. It
        // lets a script be reached through a tag instead of a direct role.
        var tags = _database.GetTable<Tag>().Get().Where(tag => tag.Roles?.Any(roles.Contains) == true).Select(tag => tag.Name).ToHashSet();
        // Access fails if the script's branch is not allowed, or if neither its roles nor its tags
        // match the caller, or if the caller lacks the script's execute permission.
        var denied = !_branches.IsAllowed(script.AvailableInBranches)
            || (script.Roles?.Any(roles.Contains) != true && script.Tags?.Any(tags.Contains) != true)
            || !await CanExecuteAsync(script, context);
        if (denied)
        {
            throw Denied();
        }
        return script;
    }

    private async Task<(Job, Script)> RequireResultAsync(string id, string scriptId, ServerCallContext context, bool allowSharedLastRun = true)
    {
        var identity = await RequirePortalAsync(context);
        // A parsed positive Id is looked up directly. Otherwise the job is found by its RunId.
        var reference = AdminJobGrpcService.ParseJobId(id);
        var job = reference.Id > 0
            ? await _database.GetTable<Job>().GetAsync(reference.Id)
            : await _database.GetTable<Job>().FirstOrDefaultAsync(item => item.RunId == reference.RunId);
        // A missing job and a job from a non-portal source both give the same PermissionDenied
        // result.
        if (job == null || job.Source != JobSource.Portal)
        {
            throw Denied();
        }
        var script = _database.Scripts.GetScript(job.ScriptFullPath) ?? throw AdminGrpc.NotFound("Script");
        // Script access is rechecked for every result request, so losing access to a script also
        // cuts off its past jobs.
        await RequireScriptAsync(script.Id.ToString(), context);
        if (job.Identity?.Id == identity.Id)
        {
            return (job, script);
        }
        // When sharing is off, another user's job is available only to callers holding the
        // Administrator role, matched case-insensitively.
        if (!allowSharedLastRun)
        {
            if (Roles(context).Contains("Administrator", StringComparer.OrdinalIgnoreCase))
            {
                return (job, script);
            }
            throw Denied();
        }
        // A shared job must meet three conditions: the request names the job's own script, that
        // script uses LastRun, and the job is exactly what LastJobAsync currently returns. If user
        // A ran job 50 and it is still the script's last portal job, user B may view it. Once job
        // 51 exists, B is denied job 50.
        if (scriptId != script.Id.ToString() || script.PortalBehavior != ScriptPortalBehavior.LastRun
            || (await LastJobAsync(script, null))?.Id != job.Id)
        {
            throw Denied();
        }
        return (job, script);
    }

    private async Task<Job?> LastJobAsync(Script script, long? identityId)
    {
        // This is a one-row page ordered by job id, filtered to portal jobs of the script's path.
        // When an identity id is given, only that user's jobs are considered.
        var jobs = await _database.GetTable<Job>().PageAsync(
            job => job.ScriptFullPath == script.FullPath && job.Source == JobSource.Portal
                && (!identityId.HasValue || job.Identity != null && job.Identity.Id == identityId.Value),
            job => job.Id, default(OrderDirection), 0, 1);
        return jobs.FirstOrDefault();
    }

    private async Task AddTableAsync(V1.PortalResult result, Job job, V1.PageRequest page, CancellationToken token)
    {
        var (skip, take) = AdminGrpc.Page(page);
        // The table snapshot is loaded from the table cache per job, and only the requested slice
        // of rows is copied into the response.
        var snapshot = await _tables.GetAsync(_database, job.Id, token);
        result.Columns.Add(snapshot.Columns);
        result.Rows.Add(snapshot.Rows.Skip(skip).Take(take));
        result.Page = new V1.PageInfo
        {
            ContinuationToken = snapshot.Rows.Count > (long)skip + take ? ((long)skip + take).ToString() : ""
        };
    }

    /// <summary>
    /// Whitespace-only strings count as absent so the resource service receives null instead of a
    /// blank filter.
    /// </summary>
    private static string? EmptyToNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value;

    private static string ResourceLink(PortalResource resource)
    {
        var link = resource.Tag switch
        {
            "API" => "./swagger/index.html?urls.primaryName=" + Uri.EscapeDataString(resource.Title ?? ""),
            "PortalPage" => "./portal/pages/" + Uri.EscapeDataString(resource.Title ?? ""),
            "Tag" => "./portal/tags/" + Uri.EscapeDataString(resource.Title ?? ""),
            "Script" when resource.Link?.StartsWith("./portal/scripts/", StringComparison.Ordinal) == true
                => "./portal/scripts/" + string.Join("/", resource.Link["./portal/scripts/".Length..].Replace('\\', '/').Split('/').Select(Uri.EscapeDataString)),
            _ => resource.Link
        };
        // A null or blank link is normalised to an empty string for the protobuf field.
        return string.IsNullOrWhiteSpace(link) ? "" : link;
    }

    /// <summary>
    /// Roles come from the integrated request context when one exists. Otherwise they are read from
    /// the principal's role claims.
    /// </summary>
    private List<string> Roles(ServerCallContext context) =>
        _securityContexts.Current?.Roles
        ?? context.GetHttpContext().User.Claims.Where(claim => claim.Type == ClaimTypes.Role).Select(claim => claim.Value).ToList();

    private async Task<bool> CanExecuteAsync(Script script, ServerCallContext context)
    {
        // The required permission is the script's resource string followed by "/execute".
        var permission = script.Resource + "/execute";
        var current = _securityContexts.Current;
        var name = current?.Identity?.Name;
        // When the request context has both a name and a permission list, the check uses them.
        // Otherwise it falls back to the principal-based asynchronous check.
        return name != null && current!.Permissions != null
            ? _permissions.IsAuthorized(name, current.Permissions, permission)
            : await _permissions.IsAuthorized(context.GetHttpContext().User, permission, null);
    }

    /// <summary>
    /// Every access failure uses the same status and message, so callers cannot tell which check
    /// rejected them.
    /// </summary>
    private static RpcException Denied() => new(new Status(StatusCode.PermissionDenied, "PermissionDenied"));

    public override async Task<V1.PortalPromptResponse> ClosePage(V1.ClosePortalPageRequest request, ServerCallContext context)
    {
        var identity = await RequireIdentityAsync(context);
        // Closing is keyed by both the session id and the caller's identity id.
        await _pageSessions.CloseAsync(request.SessionId, identity.Id);
        return new();
    }

    private async Task CloseAfterFailureAsync(string sessionId, long identityId)
    {
        // Any exception from closing is logged and swallowed, so a cleanup failure cannot replace
        // the exception that caused the cleanup.
        try { await _pageSessions.CloseAsync(sessionId, identityId); } catch (Exception exception) { _logger.LogError(exception, "Unable to clean up failed portal page session {SessionId}.", sessionId); }
    }

    private void RequirePage(PortalPage page, ServerCallContext context)
    {
        var roles = Roles(context);
        if (!_branches.IsAllowed(page.AvailableInBranch))
        {
            throw Denied();
        }
        // Role membership is checked only for pages marked Authenticated. A page with no roles
        // listed rejects everyone once it is authenticated.
        if (page.Authenticated && page.Role?.Any(role => roles.Contains(role, StringComparer.OrdinalIgnoreCase)) != true)
        {
            throw Denied();
        }
    }

    private async Task<IReadOnlyList<PortalRuntimeDefinition>> DefinitionsAsync(PortalPage page, ServerCallContext context)
    {
        // The page itself gets an empty parameter map. Each widget it references gets the
        // parameters given at its reference site.
        var primary = await DefinitionAsync(page, page.XamlContent, page.PowerShellContent, "pages", false, new Dictionary<string, string>(), context.CancellationToken);
        var result = new List<PortalRuntimeDefinition> { primary };
        foreach (var reference in primary.Contract.Widgets)
        {
            // Widgets are resolved by case-insensitive name. A missing widget, a non-Avalonia
            // widget or a widget outside the allowed branches aborts the whole load with
            // InvalidOperationException.
            var widget = _database.Get<PortalComponent>().FirstOrDefault(item => string.Equals(item.Name, reference.Name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"The portal widget '{reference.Name}' was not found.");
            if (widget.Type != PortalContentType.Avalonia || !_branches.IsAllowed(widget.AvailableInBranch)) throw new InvalidOperationException($"The portal widget '{reference.Name}' is not an available Avalonia widget.");
            result.Add(await DefinitionAsync(widget, widget.XamlContent, widget.PowerShellContent, "widgets", true, reference.Parameters, context.CancellationToken));
        }
        return result;
    }

    private Task<PortalRuntimeDefinition> DefinitionAsync(IConfigurationNameModel item, string? storedXaml, string? storedScript, string category,
        bool isWidget, IReadOnlyDictionary<string, string> parameters, CancellationToken token)
    {
        var deploymentFolder = PortalContentFiles.ResolveRoot(_configuration.RepositoryDirectory, item.SourceModuleBase);
        var storageFolder = PortalContentFiles.Paths(deploymentFolder, category,item.Name!).Item2;
        // The stored database content is replaced by files read from the deployment folder in
        // three cases: the item is read-only, it comes from a module, or this content type is not
        // persisted in the database.
        if (item.ReadOnly || !string.IsNullOrWhiteSpace(item.SourceModule) || !(isWidget ? _persistence.IsDatabase<PortalComponent>() : _persistence.IsDatabase<PortalPage>()))
        {
            (storedXaml, storedScript) = PortalDefinitionFiles.Read(_fileService, deploymentFolder, category, item.Name!, token);
        }
        // The category's last character is dropped for the message, so "pages" reads as "page" and
        // "widgets" as "widget".
        if (storedXaml == null) throw new InvalidOperationException($"The XAML content for portal {category[..^1]} '{item.Name}' was not found.");
        // Validation runs before hashing, so invalid XAML never produces a definition. A missing
        // script is then treated as empty.
        var contract = PortalXamlValidator.Validate(storedXaml, isWidget);
        storedScript ??= "";
        // A NUL separator keeps the XAML and script boundary in the hash. Without it, XAML "ab"
        // with script "c" would fingerprint the same as "a" with "bc".
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(storedXaml + "\0" + storedScript)));
        // All work here is synchronous, so the result is returned as an already-completed task.
        return Task.FromResult(new PortalRuntimeDefinition(item.Id, storedXaml, storageFolder, storedScript, fingerprint, contract, parameters, isWidget));
    }

    private SecurityContextScope Context(Identity identity, ServerCallContext context)
    {
        var current = _securityContexts.Current;
        // Without an integrated context, the scope is built from the HTTP principal. Otherwise it
        // reuses the current roles and permissions, with empty lists standing in for nulls.
        return current == null
            ? _authCache.CreateContextScope(context.GetHttpContext().User)
            : _authCache.CreateContextScope(identity, current.Roles ?? [], current.Permissions ?? []);
    }

    /// <summary>
    /// These exception types are the ones classed as portal failures. Anything else is outside this
    /// classification.
    /// </summary>
    private static bool IsPortalFailure(Exception exception) => exception is ArgumentException or FormatException or XmlException or IOException
        or UnauthorizedAccessException or InvalidOperationException or System.Management.Automation.RuntimeException;
    /// <summary>
    /// This builds a FailedPrecondition status that carries the given message as its detail.
    /// </summary>
    private static RpcException Precondition(string message) => new(new Status(StatusCode.FailedPrecondition, message));
}
