/*
 * Serves the gRPC administration calls for HTTP endpoints: paging and reading them, offering
 * choices for the edit form, saving the caller's list view, restarting the API service, creating,
 * updating and deleting endpoints, paging their logs, and running test requests against the live
 * API URL. Every write first requires that the console is editable and that the caller holds the
 * matching "apis.endpoints/..." permission. Writes use optimistic concurrency: ProjectAsync
 * returns a revision that hashes the endpoint's fields and body, and updates and deletes must send
 * that revision back. Updates and deletes run their checks inside callbacks passed to the mutation
 * service, which supplies the stored item and its current body.
 */
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq.Expressions;
using System.Management.Automation.Language;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.AccessControl;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;
using UniversalAutomation.ViewModels;

using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using PowerShellUniversal;
using Endpoint = PowerShellUniversal.Endpoint;
using EndpointMessage = Daldevel.PowerShellUniversal.Admin.V1.Endpoint;
using ExecutionEnvironment = PowerShellUniversal.ExecutionEnvironment;
using Role = PowerShellUniversal.Role;
using Variable = PowerShellUniversal.Variable;

namespace Universal.Server.Services.Admin;

/// <summary>
/// Implements admin.v1.ApiAdministrationService.
/// </summary>
internal sealed class AdminApiGrpcService : ApiAdministrationService.ApiAdministrationServiceBase
{
    /// <summary>
    /// Update-mask paths a save may name; any other path fails with Endpoint.InvalidMask. On create
    /// the mask is only checked against this set and does not limit which fields are applied. On
    /// update "file_path" is rejected even though it is listed here, so a file path can only be set
    /// when the endpoint is created.
    /// </summary>
    private static readonly HashSet<string> EditableFields = new()
    {
        "path", "methods", "description", "content", "environment", "authentication", "roles", "documentation_id",
        "disabled", "definition", "tags", "execution_roles", "credential", "regular_expression", "timeout",
        "available_in_branches", "file_path"
    };

    /// <summary>
    /// HTTP methods a save accepts. Array Contains compares ordinally and case-sensitively, so
    /// "get" is rejected while "GET" passes.
    /// </summary>
    private static readonly string[] Methods = new[]
    {
        "GET", "POST", "PUT", "DELETE", "PATCH", "OPTIONS", "CONNECT", "TRACE", "HEAD"
    };

    /// <summary>
    /// Endpoint store used for listing and for creating new items. Updates and deletes go through
    /// the mutation service below instead.
    /// </summary>
    private readonly IModelService<Endpoint> endpoints;
    /// <summary>
    /// Runs update and delete callbacks against the stored item and its current body. A null result
    /// from an update and a false result from a delete are both reported as
    /// Endpoint.RevisionChanged.
    /// </summary>
    private readonly IEndpointMutationService mutations;
    private readonly IDatabase database;
    private readonly IApiService apiService;
    private readonly IIdentityService identities;
    private readonly PowerShellUniversal.Services.IPermissionHandler permissions;
    private readonly IConfigurationService configuration;
    private readonly IGitSyncService gitSync;
    private readonly IGitSettingsService gitSettings;
    private readonly INodeNameService nodeName;
    private readonly IGitService git;
    private readonly IPathService paths;
    private readonly IFileService files;
    private readonly IScriptBlockHelpReader helpReader;
    private readonly ILogViewerService logViewer;
    private readonly IEndpointTestService tester;
    private readonly IApiUrlService apiUrl;
    private readonly UniversalAutomation.Common.Interfaces.ILicenseService license;

    public AdminApiGrpcService(IModelService<Endpoint> endpoints, IEndpointMutationService mutations,
        IDatabase database, IApiService apiService, IIdentityService identities,
        PowerShellUniversal.Services.IPermissionHandler permissions, IConfigurationService configuration,
        IGitSyncService gitSync, IGitSettingsService gitSettings, INodeNameService nodeName, IGitService git,
        IPathService paths, IFileService files, IScriptBlockHelpReader helpReader, ILogViewerService logViewer,
        IEndpointTestService tester, IApiUrlService apiUrl, UniversalAutomation.Common.Interfaces.ILicenseService license)
    {
        this.endpoints = endpoints;
        this.mutations = mutations;
        this.database = database;
        this.apiService = apiService;
        this.identities = identities;
        this.permissions = permissions;
        this.configuration = configuration;
        this.gitSync = gitSync;
        this.gitSettings = gitSettings;
        this.nodeName = nodeName;
        this.git = git;
        this.paths = paths;
        this.files = files;
        this.helpReader = helpReader;
        this.logViewer = logViewer;
        this.tester = tester;
        this.apiUrl = apiUrl;
        this.license = license;
    }

    /// <summary>
    /// Sorts by Url and then Id so that offset paging is stable between calls. The continuation
    /// token is the next offset as text, and it is empty on the last page. For example, with 25
    /// items, skip 10 and take 10 give "20", while skip 20 and take 10 give "" because 30 is not
    /// below 25. List items leave out the body, but ProjectAsync still loads it to compute each
    /// revision.
    /// </summary>
    public override async Task<ListEndpointsResponse> ListEndpoints(
        ListEndpointsRequest request, ServerCallContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        var items = (await endpoints.GetAll())
            .OrderBy(item => item.Url).ThenBy(item => item.Id).ToArray();
        var (skip, take) = AdminGrpc.Page(request.Page);
        var response = new ListEndpointsResponse
        {
            Page = new PageInfo
            {
                TotalCount = items.Length,
                TotalCountIsExact = true,
                ContinuationToken = skip + take < items.Length ? (skip + take).ToString() : ""
            }
        };

        foreach (var item in items.Skip(skip).Take(take))
        {
            response.Endpoints.Add(await ProjectAsync(item, context, false));
        }

        return response;
    }

    public override async Task<EndpointMessage> GetEndpoint(GetEndpointRequest request, ServerCallContext context)
    {
        // Both forms of the reply carry the same revision. IncludeContent only decides whether the
        // body text is sent.
        var item = await RequireAsync(request.Id);
        return await ProjectAsync(item, context, request.IncludeContent);
    }

    public override async Task<EndpointFormOptions> GetEndpointFormOptions(
        GetEndpointFormOptionsRequest request, ServerCallContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        var identity = await this.identities.GetIdentityAsync();
        // The view falls back to "Folder" when the identity has no stored setting. The three
        // CanRead flags depend on both the license and a "/read" permission.
        var response = new EndpointFormOptions
        {
            ViewType = this.identities.GetIdentitySettings(identity)?.EndpointListView ?? "Folder",
            CanCreate = await AuthorizedAsync("create", context),
            CanUpdate = await AuthorizedAsync("update", context),
            CanDelete = await AuthorizedAsync("delete", context),
            CanEditConsole = await CanEditAsync(),
            GitEnabled = this.gitSync.IsEnabled,
            CanReadDocuments = await ResourceReadableAsync("apis.docs", context),
            CanReadEventHubs = await ResourceReadableAsync("apis.eventhubs", context),
            CanReadRateLimits = await ResourceReadableAsync("platform.ratelimits", context)
        };
        // Offers only environments that are enabled, not minimal and have a non-blank name, sorted
        // case-insensitively.
        response.Environments.Add(database.Get<ExecutionEnvironment>()
            .Where(item => !item.Disabled && !item.Minimal && !string.IsNullOrWhiteSpace(item.Name))
            .Select(item => item.Name).Order(StringComparer.OrdinalIgnoreCase));

        // The role set ignores case, and the method group roles.Contains uses that comparer. A
        // credential is offered when it is a PSCredential variable that allows run-as and either
        // has no roles or shares at least one role with the caller.
        var roles = context.GetHttpContext().User.GetRoles().ToHashSet(StringComparer.OrdinalIgnoreCase);
        response.Credentials.Add(database.Get<Variable>()
            .Where(item => item.Type == "PSCredential" && !item.DisableRunAsSupport &&
                (item.Roles == null || !item.Roles.Any() || item.Roles.Any(roles.Contains)))
            .Select(item => item.Name).Where(name => !string.IsNullOrWhiteSpace(name)));
        response.Roles.Add(database.Get<Role>().Select(item => item.Name).Where(name => !string.IsNullOrWhiteSpace(name)));
        response.Tags.Add(database.Get<Tag>().Select(item => item.Name).Where(name => !string.IsNullOrWhiteSpace(name)));
        if (this.gitSync.IsEnabled)
        {
            response.Branches.Add(this.git.GetBranches().Select(branch => branch.Name));
        }

        // Documentation choices are available only when the user may read docs.
        var documentationAccess = await this.permissions.IsAuthorized(context.GetHttpContext().User, "apis.docs/read");
        // Unlike CanReadDocuments, this list depends on the permission alone and not on the
        // license.
        if (documentationAccess)
        {
            response.Documents.Add(database.Get<EndpointDocumentation>()
                .Select(item => new EndpointDocumentChoice { Id = item.Id.ToString(), Name = item.Name ?? "" }));
        }

        return response;
    }

    public override async Task<EndpointViewPreference> SetEndpointView(
        SetEndpointViewRequest request, ServerCallContext context)
    {
        // Only the exact values "Folder" and "List" are accepted, matched case-sensitively.
        if (request.ViewType is not ("Folder" or "List"))
        {
            throw AdminGrpc.Invalid("Endpoint.InvalidView");
        }

        context.CancellationToken.ThrowIfCancellationRequested();
        var identity = await this.identities.GetIdentityAsync();
        // Creates a settings object when the identity has none yet, so the first preference is
        // still stored.
        var settings = this.identities.GetIdentitySettings(identity) ?? new IdentitySettings();
        settings.EndpointListView = request.ViewType;
        this.identities.UpdateIdentitySettings(identity, settings);
        return new EndpointViewPreference { ViewType = request.ViewType };
    }

    public override async Task<ReloadEndpointsResponse> ReloadEndpoints(
        ReloadEndpointsRequest request, ServerCallContext context)
    {
        // Restarting the API service is a write, so it needs an editable console but no endpoint
        // permission.
        await EnsureEditableAsync(context);
        await this.apiService.RestartAsync();
        context.CancellationToken.ThrowIfCancellationRequested();
        return new ReloadEndpointsResponse();
    }

    public override async Task<EndpointMessage> SaveEndpoint(
        SaveEndpointRequest request, ServerCallContext context)
    {
        await EnsureEditableAsync(context);
        var input = request.Endpoint ?? throw AdminGrpc.Invalid("Endpoint.Required");

        var id = input.Resource?.Id ?? "";
        // A missing or blank resource id means create. Any other id must parse as an existing
        // endpoint's id.
        var create = string.IsNullOrWhiteSpace(id);
        if (!await AuthorizedAsync(create ? "create" : "update", context))
        {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        }

        // Shared by both paths. On create it is called directly with a new Endpoint and null
        // content. On update the mutation service calls it with the stored item and its current
        // body. It validates the request, copies the selected fields onto the item and validates
        // the result, and any exception it throws stops the save.
        async Task UpdateAsync(Endpoint item, string currentContent, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (item.ReadOnly)
            {
                throw new RpcException(new Status(StatusCode.FailedPrecondition, "Endpoint.ReadOnly"));
            }

            if (!create)
            {
                // The revision is checked before any field is changed, because it hashes the item
                // as stored together with its current body.
                await CheckRevisionAsync(item, request.ExpectedRevision, currentContent);
                // An update must name at least one field. An empty mask is rejected rather than
                // treated as "update everything".
                if (request.UpdateMask == null || request.UpdateMask.Paths.Count == 0)
                {
                    throw AdminGrpc.Invalid("Endpoint.MaskRequired");
                }
                if (request.UpdateMask.Paths.Contains("file_path"))
                {
                    throw AdminGrpc.Invalid("Endpoint.InvalidMask");
                }
            }

            if (request.UpdateMask?.Paths.Any(field => !EditableFields.Contains(field)) == true)
            {
                throw AdminGrpc.Invalid("Endpoint.InvalidMask");
            }

            if (Contains("path")) item.Url = input.Path;
            // Contains returns true for every field on create, so a new endpoint takes all values
            // from the input, including empty lists and defaults.
            if (Contains("methods")) item.Method = input.Methods.ToList();
            if (Contains("description")) item.Description = input.Description;
            if (Contains("content")) item.ScriptBlock = input.Content;
            if (Contains("environment")) item.Environment = NullIfEmpty(input.Environment);
            if (Contains("authentication"))
            {
                // Authentication travels as a string. bool.TryParse accepts "true" or "false" in
                // any letter case, which matches the "true" and "false" that ProjectAsync sends.
                if (!bool.TryParse(input.Authentication, out var authentication))
                {
                    throw AdminGrpc.Invalid("Endpoint.InvalidAuthentication");
                }
                item.Authentication = authentication;
            }
            if (Contains("roles")) item.Role = input.Roles.ToList();
            // Module and Command always change together under "definition". Setting a module
            // clears ScriptBlock, because a command-backed endpoint has no script body. On create
            // this runs after the content has been copied, so any supplied body is dropped.
            if (Contains("definition"))
            {
                item.Module = NullIfEmpty(input.Module);
                item.Command = NullIfEmpty(input.Command);
                if (item.Module != null)
                {
                    item.ScriptBlock = null;
                }
            }
            if (Contains("documentation_id"))
            {
                // A blank id clears the link. Otherwise the id must match an existing
                // documentation record, or the call fails with NotFound("Documentation").
                item.Documentation = string.IsNullOrWhiteSpace(input.DocumentationId) ? null :
                    database.Get<EndpointDocumentation>().FirstOrDefault(doc => doc.Id == AdminGrpc.ParseId(input.DocumentationId, "id"))
                    ?? throw AdminGrpc.NotFound("Documentation");
                item.DocumentationId = item.Documentation?.Id;
            }
            if (Contains("tags")) item.Tags = input.Tags.ToList();
            if (Contains("execution_roles")) item.ExecutionRole = input.ExecutionRoles.ToList();
            if (Contains("credential")) item.Credential = NullIfEmpty(input.Credential);
            if (Contains("disabled")) item.Disabled = input.Disabled;
            if (Contains("regular_expression")) item.RegEx = input.RegularExpression;
            if (Contains("timeout")) item.Timeout = input.Timeout;
            if (Contains("available_in_branches")) item.AvailableInBranch = input.AvailableInBranches.ToList();
            // ContentAsync reads a file-backed script endpoint's body from its file, not from
            // ScriptBlock. When the mask leaves out content, the file's current text is copied
            // into ScriptBlock so the item carries its existing body.
            if (!Contains("content") && !string.IsNullOrWhiteSpace(item.Path) && string.IsNullOrWhiteSpace(item.Module))
            {
                item.ScriptBlock = currentContent;
            }
            if (create)
            {
                // The file path must be relative and stay inside its base folder. It is rejected
                // when it is rooted, contains ':', starts with '/' or '\', or has a "." or ".."
                // segment. "apis/users.ps1" passes, while "apis/../x.ps1" and "C:/x.ps1" fail.
                item.Path = NullIfEmpty(input.FilePath);
                if (item.Path != null && (Path.IsPathRooted(item.Path) || item.Path.Contains(':') ||
                    item.Path.StartsWith('\\') || item.Path.StartsWith('/') ||
                    item.Path.Split('/', '\\').Any(part => part is ".." or ".")))
                {
                    throw AdminGrpc.Invalid("Endpoint.InvalidFilePath");
                }
            }

            // Checks the merged item, not only the fields that changed. It needs a URL, at least
            // one method from Methods, a timeout of zero or more, and either both Module and
            // Command or neither. For example, Module "M" with a blank Command fails with
            // Endpoint.Required.
            if (string.IsNullOrWhiteSpace(item.Url) || item.Method is null or { Count: 0 } ||
                item.Method.Any(method => !Methods.Contains(method)) || item.Timeout < 0 ||
                string.IsNullOrWhiteSpace(item.Module) != string.IsNullOrWhiteSpace(item.Command))
            {
                throw AdminGrpc.Invalid("Endpoint.Required");
            }
            // A plain route is trimmed and given a leading slash, so " users " becomes "/users". A
            // regex route is kept exactly as written.
            if (!item.UsesRegexPattern)
            {
                item.Url = item.Url.Trim();
                if (!item.Url.StartsWith('/')) item.Url = "/" + item.Url;
            }
            if (item.UsesRegexPattern)
            {
                // Building the Regex only proves the pattern compiles, and a bad pattern becomes
                // Endpoint.InvalidRegex. The one-second value is the match timeout of that
                // instance.
                try { _ = new Regex(item.Url, RegexOptions.None, TimeSpan.FromSeconds(1)); }
                catch (ArgumentException) { throw AdminGrpc.Invalid("Endpoint.InvalidRegex"); }
            }

            // An existing command-backed endpoint cannot have its body edited. On create this does
            // not apply, and the body has already been cleared when a module is set.
            if (Contains("content") && !string.IsNullOrWhiteSpace(item.Module) && !create)
            {
                throw AdminGrpc.Invalid("Endpoint.CommandReadOnly");
            }
            if (Contains("content") && string.IsNullOrWhiteSpace(item.Module) &&
                !string.Equals(item.Environment, "C#", StringComparison.OrdinalIgnoreCase))
            {
                // Any body that is not C# must parse as PowerShell. Only the first parse error's
                // message is returned to the caller.
                Parser.ParseInput(item.ScriptBlock ?? "", out _, out var errors);
                if (errors.Length != 0)
                {
                    throw AdminGrpc.Invalid(errors[0].Message);
                }
            }

            // Reading UpdateMask without a null check is only reached on update after the mask has
            // been confirmed non-empty. On create the short-circuit returns true first.
            bool Contains(string field) => create || request.UpdateMask.Paths.Contains(field);
        }

        Endpoint saved;
        try
        {
            if (create)
            {
                var item = new Endpoint();
                await UpdateAsync(item, null, context.CancellationToken);
                saved = await endpoints.CreateAsync(item);
            }
            else
            {
                // The stored item is only replaced if the callback finishes without throwing.
                saved = await mutations.UpdateAsync(AdminGrpc.ParseId(id, "id"), UpdateAsync, context.CancellationToken)
                    ?? throw new RpcException(new Status(StatusCode.Aborted, "Endpoint.RevisionChanged"));
            }
        }
        catch (MiddlewareRejectedException ex) when (ex.Type == MiddlewareType.ConfigurationChange)
        {
            // A configuration-change middleware rejection becomes PermissionDenied and keeps its
            // own message. Other exceptions pass through unchanged.
            throw new RpcException(new Status(StatusCode.PermissionDenied, ex.Message));
        }

        // The reply includes the body and the new revision, so the client can send a follow-up
        // edit without reading the endpoint again.
        return await ProjectAsync(saved, context, true);
    }

    public override async Task<DeleteResourceResponse> DeleteEndpoint(
        DeleteResourceRequest request, ServerCallContext context)
    {
        await EnsureEditableAsync(context);
        if (!await AuthorizedAsync("delete", context))
        {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        }
        try
        {
            // The callback blocks deletion of read-only endpoints and requires the caller's
            // revision to match the stored item and body.
            var deleted = await mutations.DeleteAsync(AdminGrpc.ParseId(request.Id, "id"), async (item, content, token) =>
            {
                token.ThrowIfCancellationRequested();
                if (item.ReadOnly)
                {
                    throw new RpcException(new Status(StatusCode.FailedPrecondition, "Endpoint.ReadOnly"));
                }

                await CheckRevisionAsync(item, request.ExpectedRevision, content);
            }, context.CancellationToken);
            if (!deleted)
            {
                throw new RpcException(new Status(StatusCode.Aborted, "Endpoint.RevisionChanged"));
            }
        }
        catch (MiddlewareRejectedException ex) when (ex.Type == MiddlewareType.ConfigurationChange)
        {
            throw new RpcException(new Status(StatusCode.PermissionDenied, ex.Message));
        }

        return new DeleteResourceResponse { Deleted = true };
    }

    private async Task<Endpoint> RequireAsync(string id)
    {
        // An id that does not parse is handled inside ParseId. A well-formed id with no stored
        // endpoint becomes NotFound("Endpoint").
        var value = await database.GetTable<Endpoint>().GetAsync(AdminGrpc.ParseId(id, "id"));
        return value ?? throw AdminGrpc.NotFound("Endpoint");
    }

    /// <summary>
    /// Builds the permission name from the action, so "update" checks "apis.endpoints/update".
    /// </summary>
    private async Task<bool> AuthorizedAsync(string action, ServerCallContext context) =>
        await permissions.IsAuthorized(context.GetHttpContext().User, "apis.endpoints/" + action);

    /// <summary>
    /// The license is checked first. When the product is unlicensed, the permission lookup is
    /// skipped and the result is false.
    /// </summary>
    private async Task<bool> ResourceReadableAsync(string resource, ServerCallContext context) =>
        license.IsLicensed() && await permissions.IsAuthorized(context.GetHttpContext().User, resource + "/read");

    private Task<bool> CanEditAsync() =>
        AdminConsoleEditability.CanEditAsync(configuration, gitSync, gitSettings, nodeName, database);

    private async Task EnsureEditableAsync(ServerCallContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        // Blocks every write while the console is not editable, before any endpoint permission is
        // checked.
        if (!await CanEditAsync())
        {
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "Endpoint.ConsoleReadOnly"));
        }
    }

    // Load a file-backed body only when its content is needed.
    private async Task<string> ContentAsync(Endpoint item)
    {
        // The stored ScriptBlock is used when the endpoint has no file path or is command-backed,
        // and a null value becomes "". Otherwise the body is read from the file that the path
        // service resolves for the item.
        if (string.IsNullOrWhiteSpace(item.Path) || !string.IsNullOrWhiteSpace(item.Module))
        {
            return item.ScriptBlock ?? "";
        }

        return await files.ReadAllTextAsync(paths.GetEndpointPath(item));
    }

    // Hash fields later save operations can overwrite.
    private static string Revision(Endpoint item, string content) => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            item.Url, item.Description, item.Method, item.Path, item.Module, item.Command, item.Environment,
            item.Authentication, item.Role, item.ExecutionRole, item.Credential, item.RegEx, item.Timeout,
            item.Disabled, item.AvailableInBranch, item.Tags, item.DocumentationId, item.ReadOnly, item.SourceModule,
            item.SourceModuleBase, Content = content
        }))));

    /// <summary>
    /// A blank expected revision always fails, so updates and deletes need a revision from an
    /// earlier read. The comparison is exact and case-sensitive against the upper-case hex string
    /// from Convert.ToHexString.
    /// </summary>
    private Task CheckRevisionAsync(Endpoint item, string expected, string content)
    {
        if (string.IsNullOrWhiteSpace(expected) || expected != Revision(item, content))
        {
            throw new RpcException(new Status(StatusCode.Aborted, "Endpoint.RevisionChanged"));
        }

        return Task.CompletedTask;
    }

    private async Task<EndpointMessage> ProjectAsync(Endpoint item, ServerCallContext context, bool content)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        // Read-only endpoints and a read-only console both turn off CanUpdate and CanDelete,
        // whatever permissions the caller holds.
        var editable = !item.ReadOnly && await CanEditAsync();
        // The body is loaded on every call because the revision hashes it, even when the reply
        // leaves it out.
        var scriptBlock = await ContentAsync(item);
        var value = new EndpointMessage
        {
            Resource = new ResourceRef { Id = item.Id.ToString(), Name = item.Url ?? "" },
            Path = item.Url ?? "",
            Description = item.Description ?? "",
            FilePath = item.Path ?? "",
            Environment = item.Environment ?? "",
            Authentication = item.Authentication ? "true" : "false",
            Content = content ? scriptBlock : "",
            Module = item.Module ?? "",
            Command = item.Command ?? "",
            Credential = item.Credential ?? "",
            RegularExpression = item.RegEx,
            Timeout = item.Timeout,
            DocumentationId = item.DocumentationId?.ToString() ?? "",
            DocumentationName = item.Documentation?.Name ?? "",
            ReadOnly = item.ReadOnly,
            SourceModule = item.SourceModule ?? "",
            Disabled = item.Disabled,
            Version = new ResourceVersion { Revision = Revision(item, scriptBlock) },
            CanUpdate = editable && await AuthorizedAsync("update", context),
            CanDelete = editable && await AuthorizedAsync("delete", context)
        };
        // Null lists become empty repeated fields, so clients never see a missing list.
        value.Methods.Add(item.Method ?? new List<string>());
        value.Roles.Add(item.Role ?? new List<string>());
        value.Tags.Add(item.Tags ?? new List<string>());
        value.ExecutionRoles.Add(item.ExecutionRole ?? new List<string>());
        value.AvailableInBranches.Add(item.AvailableInBranch ?? new List<string>());
        // Help text is fetched only when the body was requested and both Module and Command are
        // set.
        if (content && !string.IsNullOrWhiteSpace(item.Module) && !string.IsNullOrWhiteSpace(item.Command))
        {
            // PowerShell help lookup is synchronous and can be slow.
            value.CommandHelp = await Task.Run(() =>helpReader.GetFullHelpText(item.Module, item.Command), context.CancellationToken) ?? "";
        }
        return value;
    }

    /// <summary>
    /// Turns blank or whitespace-only input into null, and returns any other value as it is,
    /// without trimming.
    /// </summary>
    private static string? NullIfEmpty(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    public override async Task<EndpointLogPage> ReadEndpointLog(
        ReadEndpointLogRequest request, ServerCallContext context)
    {
        var endpoint = await RequireAsync(request.EndpointId);
        var (skip, take) = AdminGrpc.Page(request.Page);
        // Asks for the endpoint's own user-scope API log entries, newest first, at the requested
        // offset.
        var query = new LogEntryPagedViewModel
        {
            Scope = "User",
            Feature = "Api",
            Resource = endpoint.GetLogId(),
            Skip = skip,
            Take = take,
            OrderDirection = OrderDirection.Descending
        };

        // The request's locale picks the culture used for the log text. A blank locale falls back
        // to the server's current UI culture.
        var culture = string.IsNullOrWhiteSpace(request.Context?.Locale)
            ? CultureInfo.CurrentUICulture : CultureInfo.GetCultureInfo(request.Context.Locale);
        var text = await logViewer.GetLogTextAsync(query, culture, null);
        context.CancellationToken.ThrowIfCancellationRequested();
        return new EndpointLogPage
        {
            Text = text,
            Page = new PageInfo
            {
                TotalCount = query.Total ?? 0,
                TotalCountIsExact = true,
                ContinuationToken = logViewer.HasMore(query) ? (skip + take).ToString(CultureInfo.InvariantCulture) : ""
            }
        };
    }

    public override async Task<EndpointTestOptions> GetEndpointTestOptions(
        GetEndpointRequest request, ServerCallContext context)
    {
        var endpoint = await RequireAsync(request.Id);
        var principal = context.GetHttpContext().User;
        var identity = await this.identities.GetIdentityAsync();
        var callerRoles = principal.GetRoles().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Only Administrators may simulate another user or other roles. Everyone else is tested as
        // themselves, with their own roles.
        var canSimulate = principal.IsInRole("Administrator");
        var result = new EndpointTestOptions
        {
            BaseUrl = TestBaseUri().AbsoluteUri,
            CanSimulate = canSimulate,
            Form = new EndpointTestForm
            {
                Method = endpoint.Method?.FirstOrDefault() ?? "GET",
                Authenticate = endpoint.Authentication,
                User = principal.Identity?.Name ?? identity.Name ?? ""
            }
        };
        result.Form.Roles.Add(callerRoles);
        // Administrators can pick from every defined role. Other callers only see their own roles.
        result.AvailableRoles.Add(canSimulate ? database.Get<Role>().Select(role => role.Name).OfType<string>() : callerRoles);
        foreach (var name in endpoint.GetParts()?.Where(part => part.IsVariable).Select(part => part.Value).OfType<string>() ?? Array.Empty<string>())
        {
            result.Form.PathValues[name] = "";
        }

        var queryable = await database.GetTable<EndpointTestRequest>()
            .WhereAsync(value => value.Identity == identity);
        // Replays up to the caller's 100 most recent saved tests, by descending Id. Only tests
        // whose URL points at the current base authority and matches this endpoint's route are
        // kept.
        foreach (var previous in queryable.ToArray().OrderByDescending(value => value.Id).Take(100))
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            if (!Uri.TryCreate(previous.Url, UriKind.Absolute, out var uri) ||
                uri.GetLeftPart(UriPartial.Authority) != TestBaseUri().GetLeftPart(UriPartial.Authority))
            {
                continue;
            }

            var pattern = new Uri(TestBaseUri(), (endpoint.Url ?? "").TrimStart('/')).AbsolutePath.TrimEnd('/').Split('/');
            var actual = uri.AbsolutePath.TrimEnd('/').Split('/');
            if (pattern.Length != actual.Length || pattern.Where((segment, index) => !segment.StartsWith(':') && !segment.Equals(actual[index], StringComparison.OrdinalIgnoreCase)).Any())
            {
                continue;
            }

            var form = new EndpointTestForm
            {
                Method = previous.Method ?? "GET",
                Body = previous.Body ?? "",
                ContentType = previous.ContentType ?? "",
                Authenticate = previous.Authenticate,
                User = canSimulate ? previous.User ?? "" : result.Form.User
            };
            // For a non-Administrator, saved roles are narrowed to the caller's current roles, and
            // a null list falls back to all of them.
            form.Roles.Add(canSimulate ? previous.Roles ?? Array.Empty<string>() :
                (previous.Roles ?? callerRoles).Intersect(callerRoles, StringComparer.OrdinalIgnoreCase));
            for (var index = 0; index < pattern.Length; index++)
            {
                if (pattern[index].StartsWith(':'))
                {
                    form.PathValues[pattern[index][1..]] = Uri.UnescapeDataString(actual[index]);
                }
            }
            form.Headers.Add(previous.Headers ?? new Dictionary<string, string>());
            form.Query.Add(previous.QueryStringParameters ?? new Dictionary<string, string>());
            result.History.Add(new EndpointTestHistory { Id = previous.Id.ToString(), Url = previous.Url ?? "", Form = form });
        }

        return result;
    }

    public override async Task<EndpointTestResult> InvokeEndpointTest(
        InvokeEndpointTestRequest request, ServerCallContext context)
    {
        var endpoint = await RequireAsync(request.EndpointId);
        var form = request.Form ?? throw AdminGrpc.Invalid("Endpoint.InvalidTest");
        // The test must use one of the endpoint's own methods, compared ignoring case, and
        // disabled endpoints cannot be tested.
        if (endpoint.Disabled || endpoint.Method is null || !endpoint.Method.Contains(form.Method, StringComparer.OrdinalIgnoreCase))
        {
            throw AdminGrpc.Invalid("Endpoint.InvalidTest");
        }

        var segments = (endpoint.Url ?? "").Split('/');
        var parameters = endpoint.GetParts()?.Where(part => part.IsVariable).Select(part => part.Value).OfType<string>().ToHashSet() ?? new HashSet<string>();
        // Rejects path values for unknown variables, values "." or ".." and values with slashes.
        // It also rejects more than 100 headers or query pairs, header names that are blank,
        // contain whitespace or ':', or are "Host" or "psu-integrated", header values with CR or
        // LF, blank query keys, and bodies longer than 1,048,576 characters.
        if (form.PathValues.Keys.Any(name => !parameters.Contains(name)) ||
            form.PathValues.Values.Any(value => value is "." or ".." || value.Contains('/') || value.Contains('\\')) ||
            form.Headers.Count > 100 ||
            form.Query.Count > 100 ||
            form.Headers.Any(header => string.IsNullOrWhiteSpace(header.Key) || header.Key.Any(char.IsWhiteSpace) ||
                header.Key.Contains(':') || header.Value.IndexOfAny(new[] { '\r', '\n' }) >= 0 ||
                header.Key.Equals("Host", StringComparison.OrdinalIgnoreCase) ||
                header.Key.Equals("psu-integrated", StringComparison.OrdinalIgnoreCase)) ||
            form.Query.Any(pair => string.IsNullOrWhiteSpace(pair.Key)) ||
            form.Body.Length > 1_048_576)
        {
            throw AdminGrpc.Invalid("Endpoint.InvalidTest");
        }
        for (var index = 0; index < segments.Length; index++)
        {
            if (segments[index].StartsWith(':'))
            {
                var name = segments[index][1..];
                // Every ':name' segment in the route needs a non-blank value. For example,
                // "/users/:id" with id "a b" becomes "/users/a%20b".
                if (!form.PathValues.TryGetValue(name, out var value) || string.IsNullOrWhiteSpace(value))
                {
                    throw AdminGrpc.Invalid("Endpoint.RequiredPathValue");
                }
                // Encode route values because they are segments, not an arbitrary URL.
                segments[index] = Uri.EscapeDataString(value);
            }
        }
        var baseUri = TestBaseUri();
        var uri = new Uri(baseUri, string.Join('/', segments).TrimStart('/'));
        // A second check on the built URL: it must keep the base authority and stay under the base
        // path, or the test is refused.
        if (uri.GetLeftPart(UriPartial.Authority) != baseUri.GetLeftPart(UriPartial.Authority) ||
            !uri.AbsolutePath.StartsWith(baseUri.AbsolutePath, StringComparison.Ordinal))
        {
            throw AdminGrpc.Invalid("Endpoint.InvalidTest");
        }
        var principal = context.GetHttpContext().User;
        var identity = await this.identities.GetIdentityAsync();
        var canSimulate = principal.IsInRole("Administrator");
        var callerRoles = principal.GetRoles().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The endpoint's own authentication flag limits the form's: the test authenticates only
        // when both are true. A non-Administrator is always sent as themselves, with the chosen
        // roles cut down to those they hold.
        var testRequest = new EndpointTestRequest
        {
            Url = uri.AbsoluteUri,
            Method = form.Method,
            Body = form.Body,
            ContentType = form.ContentType,
            Headers = form.Headers.ToDictionary(),
            QueryStringParameters = form.Query.ToDictionary(),
            Authenticate = endpoint.Authentication && form.Authenticate,
            User = canSimulate ? form.User : principal.Identity?.Name ?? identity.Name ?? "",
            Roles = canSimulate ? form.Roles.ToArray() :
                form.Roles.Intersect(callerRoles, StringComparer.OrdinalIgnoreCase).ToArray(),
            Identity = identity
        };
        try
        {
            // Access failures from the tester become PermissionDenied. Other failures propagate as
            // they are.
            var value = await this.tester.InvokeTest(testRequest, context.CancellationToken);
            var result = new EndpointTestResult
            {
                StatusCode = value.StatusCode,
                Body = value.Body ?? ""
            };
            result.Headers.Add(value.Headers ?? new Dictionary<string, string>());
            return result;
        }
        catch (UnauthorizedAccessException)
        {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        }
    }

    private Uri TestBaseUri()
    {
        var value = this.apiUrl.GetApiUrl().TrimEnd('/') + "/";
        if (!Uri.TryCreate(value, UriKind.Absolute, out var result) || result.Scheme is not ("http" or "https"))
        {
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "Endpoint.InvalidTestBase"));
        }
        return result;
    }
}
