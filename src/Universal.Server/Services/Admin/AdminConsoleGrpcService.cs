/*
 * Serves the admin console's gRPC calls for code-editor settings, code assistance (completion,
 * analysis, help), editor permission state, starting Git editing, console search and server info.
 * Editor calls first resolve the caller to a stored Identity row, then read or write that row's
 * editor settings through the identity service. Search either builds a default view of recent jobs
 * and scripts or streams groups from the search service, and in both cases may append the caller's
 * pending Git changes. The class keeps only injected services in read-only fields and holds no
 * per-call state.
 */
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Text.Json;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;
using Universal.Server.Services.Admin;
using Universal.Server.Translations;
using Script = PowerShellUniversal.Script;
using Schedule = PowerShellUniversal.Schedule;
using Identity = PowerShellUniversal.Identity;

namespace Universal.Server.Services.Admin
{
    internal sealed partial class AdminConsoleGrpcService : Daldevel.PowerShellUniversal.Admin.V1.ConsoleService.ConsoleServiceBase
    {
        /// <summary>
        /// Upper bound in bytes for a configuration upload (3 × 1024 × 1024, so 3 MiB); internal so
        /// other types in the assembly can check against the same limit.
        /// </summary>
        internal const int MaximumConfigurationUploadBytes = 3145728;
        private const string NoticesFormat = "daldevel-third-party-notices/1";
        private const string NoticesJson = "THIRD-PARTY-NOTICES.json";
        private const string NoticesText = "THIRD-PARTY-NOTICES.txt";
        private const int SupportPackageChunkSize = 65536;

        private readonly IUpdateCheckService _updateCheckService;
        private readonly INodeNameService _nodeNameService;
        private readonly IPermissionHandler _permissionHandler;
        private readonly IConfigurationService _configurationService;
        private readonly IGitSyncService _gitSyncService;
        private readonly IGitSettingsService _gitSettingsService;
        private readonly IGitService _gitService;
        private readonly Microsoft.AspNetCore.Authorization.IAuthorizationService _authorizationService;
        private readonly IIdentityService _identityService;
        private readonly IDatabase _database;
        private readonly ILicenseService _licenseService;
        private readonly IFeaturesService _features;
        private readonly IStringLocalizer<Resources> _localizer;
        private readonly IModelService<Script> _scriptService;
        private readonly IModelService<Schedule> _scheduleService;
        private readonly IAdminConsoleSearchService _searchService;
        private readonly IJobDataService _jobDataService;
        private readonly IEditorService _editorService;
        private readonly IScriptAnalyzerService _scriptAnalyzerService;
        private readonly TimeProvider _timeProvider;
        private readonly IUrlValidator _urlValidator;

        public AdminConsoleGrpcService(
            IUpdateCheckService updateCheckService,
            INodeNameService nodeNameService,
            IPermissionHandler permissionHandler,
            IConfigurationService configurationService,
            IGitSyncService gitSyncService,
            IGitSettingsService gitSettingsService,
            IGitService gitService,
            Microsoft.AspNetCore.Authorization.IAuthorizationService authorizationService,
            IIdentityService identityService,
            IDatabase database,
            ILicenseService licenseService,
            IFeaturesService features,
            IStringLocalizer<Resources> localizer,
            IModelService<Script> scriptService,
            IModelService<Schedule> scheduleService,
            IAdminConsoleSearchService searchService,
            IJobDataService jobDataService,
            IEditorService editorService,
            IScriptAnalyzerService scriptAnalyzerService,
            TimeProvider timeProvider,
            IUrlValidator urlValidator)
        {
            _updateCheckService = updateCheckService;
            _nodeNameService = nodeNameService;
            _permissionHandler = permissionHandler;
            _configurationService = configurationService;
            _gitSyncService = gitSyncService;
            _gitSettingsService = gitSettingsService;
            _gitService = gitService;
            _authorizationService = authorizationService;
            _identityService = identityService;
            _database = database;
            _licenseService = licenseService;
            _features = features;
            _localizer = localizer;
            _scriptService = scriptService;
            _scheduleService = scheduleService;
            _searchService = searchService;
            _jobDataService = jobDataService;
            _editorService = editorService;
            _scriptAnalyzerService = scriptAnalyzerService;
            _timeProvider = timeProvider;
            _urlValidator = urlValidator;
        }

        /// <summary>
        /// Returns the caller's saved editor options, or a default EditorSettings when the identity
        /// has no settings or no editor settings.
        /// </summary>
        public override async Task<CodeEditorOptions> GetCodeEditorOptions(
            GetCodeEditorOptionsRequest request,
            ServerCallContext context)
        {
            var identity = await GetEditorIdentityAsync(context);
            var settings = _identityService.GetIdentitySettings(identity)?.EditorSettings
                ?? new EditorSettings();
            return MapEditorOptions(settings);
        }

        public override async Task<CodeEditorOptions> UpdateCodeEditorSettings(
            UpdateCodeEditorSettingsRequest request,
            ServerCallContext context)
        {
            var identity = await GetEditorIdentityAsync(context);
            var settings = request.Settings
                ?? throw AdminGrpc.Invalid("Editor settings are required.");
            // Only these theme values are accepted, with the empty string allowed too; any other
            // value is rejected as invalid before anything is saved.
            if (settings.Theme is not ("" or "vs" or "vs-dark" or "hc-black" or "hc-light"))
            {
                throw AdminGrpc.Invalid("Unsupported editor theme.");
            }

            // Copies the request fields into the domain type, so the stored profile holds an
            // EditorSettings rather than the protobuf message.
            var editorSettings = new EditorSettings
            {
                ShowLineNumbers = settings.ShowLineNumbers,
                ShowWhitespace = settings.ShowWhitespace,
                DisableAnalyzer = settings.DisableAnalyzer,
                Minimap = settings.Minimap,
                Theme = settings.Theme
            };
            // The callback replaces the whole EditorSettings on the profile of this identity id;
            // fields it does not set are not merged from the old value.
            await _identityService.UpdateIdentitySettingsAsync(identity.Id,
                profile => profile.EditorSettings = editorSettings);
            // Cancellation is checked only after the update call, so a call cancelled at this
            // point may already have saved the new settings.
            context.CancellationToken.ThrowIfCancellationRequested();
            // The response is built from the values just written rather than read back from
            // storage.
            return MapEditorOptions(editorSettings);
        }

        /// <summary>
        /// Requires an authenticated principal, then an identity from the identity service with a
        /// positive Id; zero or negative ids are treated as not found. The identity is then
        /// reloaded by id from the database, so callers get the stored row, and a missing row is
        /// also reported as not found.
        /// </summary>
        private async Task<Identity> GetEditorIdentityAsync(ServerCallContext context)
        {
            if (context.GetHttpContext().User.Identity?.IsAuthenticated != true)
            {
                throw new RpcException(new Status(StatusCode.Unauthenticated, "Unauthenticated"));
            }

            var identity = await _identityService.GetIdentityAsync()
                ?? throw AdminGrpc.NotFound("Identity");
            if (identity.Id <= 0)
            {
                throw AdminGrpc.NotFound("Identity");
            }

            context.CancellationToken.ThrowIfCancellationRequested();
            return await _database.GetTable<Identity>().GetAsync(identity.Id)
                ?? throw AdminGrpc.NotFound("Identity");
        }

        /// <summary>
        /// Protobuf string fields cannot hold null, so a null Theme is sent as an empty string. The
        /// editor service's trigger characters are appended to every options response.
        /// </summary>
        private CodeEditorOptions MapEditorOptions(EditorSettings settings)
        {
            var options = new CodeEditorOptions
            {
                Settings = new CodeEditorSettings
                {
                    ShowLineNumbers = settings.ShowLineNumbers,
                    ShowWhitespace = settings.ShowWhitespace,
                    DisableAnalyzer = settings.DisableAnalyzer,
                    Minimap = settings.Minimap,
                    Theme = settings.Theme ?? string.Empty
                }
            };
            options.TriggerCharacters.Add(_editorService.GetTriggerCharacters());
            return options;
        }

        /// <summary>
        /// The caller's permission check runs first, then the character offset is turned into the
        /// line and column numbers the editor service expects.
        /// </summary>
        public override async Task<CodeCompletions> CompleteCode(
            CodeAssistanceRequest request, ServerCallContext context)
        {
            await AuthorizeCodeAsync(request, context);
            context.CancellationToken.ThrowIfCancellationRequested();
            // Index of the last newline before the cursor, or -1 when the cursor is on the first
            // line. An offset below 0 or beyond Content.Length makes AsSpan throw.
            var lineStart = request.Content.AsSpan(0, request.Offset).LastIndexOf('\n');
            var items = _editorService.GetAvaloniaCompletionItems(
                new CompletionRequest
                {
                    Content = request.Content,
                    CursorPosition = request.Offset,
                    LineNumber = request.Content.AsSpan(0, request.Offset).Count('\n') + 1,
                    ColumnNumber = request.Offset - lineStart,
                    TriggerCharacter = request.TriggerCharacter.Length == 1
                        ? request.TriggerCharacter[0]
                        : null
                });
            var completions = new CodeCompletions();
            // Each completion item is copied field for field; ReplacementText becomes Text.
            completions.Items.Add(items.Select(item =>
                new CodeCompletion
                {
                    Label = item.Label,
                    Text = item.ReplacementText,
                    Help = item.Help,
                    FilterText = item.FilterText,
                    ColumnOffset = item.ColumnOffset,
                    ReplacementIndex = item.ReplacementIndex,
                    ReplacementLength = item.ReplacementLength
                }));
            return completions;
        }

        /// <summary>
        /// Runs script analysis on the submitted content after the permission check and returns one
        /// diagnostic per marker.
        /// </summary>
        public override async Task<CodeDiagnostics> AnalyzeCode(
            CodeAssistanceRequest request, ServerCallContext context)
        {
            await AuthorizeCodeAsync(request, context);
            var markers = await _scriptAnalyzerService.GetEditorMarkersAsync(request.Content);
            context.CancellationToken.ThrowIfCancellationRequested();
            var diagnostics = new CodeDiagnostics();
            // The marker severity enum is sent as its integer value, and a null message becomes an
            // empty string.
            diagnostics.Items.Add(markers.Select(marker => new CodeDiagnostic
            {
                Severity = (int)marker.Severity,
                StartLine = marker.StartLine,
                StartColumn = marker.StartColumn,
                EndLine = marker.EndLine,
                EndColumn = marker.EndColumn,
                Message = marker.Message ?? string.Empty
            }));
            return diagnostics;
        }

        /// <summary>
        /// Returns the editor service's help text for the code at the given offset, after the same
        /// permission check as completion and analysis.
        /// </summary>
        public override async Task<CodeHelp> GetCodeHelp(
            CodeAssistanceRequest request, ServerCallContext context)
        {
            await AuthorizeCodeAsync(request, context);
            var text = await _editorService.GetHelpAsync(request.Content, request.Offset);
            context.CancellationToken.ThrowIfCancellationRequested();
            return new CodeHelp { Text = text };
        }

        /// <summary>
        /// Tells whether a property of a resource type holds code. Most types keep code in
        /// "content"; the listed types use another property, and modules have two (for example
        /// "platform.modules" with "manifest_content" is true, while "security.roles" with
        /// "content" is false).
        /// </summary>
        private static bool IsCodeProperty(string resource, string property) =>
            resource switch
            {
                "security.roles" => property == "policy",
                "platform.modules" => property is "content" or "manifest_content",
                "apis.docs" => property == "definition",
                "platform.middleware" => property == "script_block",
                "portal.pages" or "portal.components" => property == "powershell_content",
                _ => property == "content"
            };

        /// <summary>
        /// Reports what the caller may do with one resource: create, update and read permissions,
        /// whether the console is editable at all, and whether Git sync is on.
        /// </summary>
        public override async Task<AdminEditorState> GetEditorState(
            GetEditorStateRequest request,
            ServerCallContext context)
        {
            // A missing resource or a name outside KnownResources is rejected before any
            // permission lookup.
            var resource = request.Resource ?? throw AdminGrpc.Invalid(
                "A resource is required.");
            if (!KnownResources.Contains(resource.Name))
                throw AdminGrpc.Invalid("Unknown resource type.");
            var path = await ResolvePermissionResourceAsync(resource.Name, resource.Id);
            var principal = context.GetHttpContext().User;
            var canEdit = await AdminConsoleEditability.CanEditAsync(
                _configurationService, _gitSyncService, _gitSettingsService, _nodeNameService,
                _database);

            // Permission names take the form "<resource>/<action>", for example
            // "platform.modules/update", checked against the resolved resource path. The check is
            // synchronous, so the result is wrapped in a completed task.
            Task<bool> IsAllowedAsync(string action) => Task.FromResult(principal.IsAuthorized(
                _permissionHandler, $"{resource.Name}/{action}", path, _features));

            var state = new AdminEditorState();
            state.CanCreate = await IsAllowedAsync("create");
            state.CanUpdate = await IsAllowedAsync("update");
            state.CanRead = await IsAllowedAsync("read");
            // Console editability comes from configuration and Git state, not from this caller's
            // permissions, so CanUpdate can be true while CanEditConsole is false.
            state.CanEditConsole = canEdit;
            state.GitEnabled = _gitSyncService.IsEnabled;
            return state;
        }

        /// <summary>
        /// Starts a Git editing session only when the toolbar shows Git editing is allowed, not
        /// already active and not in conflict.
        /// </summary>
        public override async Task<AdminToolbar> BeginGitEditing(
            GetToolbarRequest request, ServerCallContext context)
        {
            var toolbar = await GetToolbar(request, context);
            if (!toolbar.CanEditGit || toolbar.GitEditing || toolbar.GitConflicted)
            {
                throw new RpcException(new Status(StatusCode.FailedPrecondition,
                    "Git editing is unavailable."));
            }
            // A null result from StartEditing means no session was started and is reported as a
            // failed precondition.
            if (_gitSyncService.StartEditing() == null)
            {
                throw new RpcException(new Status(StatusCode.FailedPrecondition,
                    "Git editing could not be started."));
            }
            // The toolbar is read again so the response shows the state after editing began.
            return await GetToolbar(request, context);
        }

        public override async Task<ConsoleSearchResults> SearchConsole(
            SearchConsoleRequest request, ServerCallContext context)
        {
            var results = new ConsoleSearchResults();
            // An empty or whitespace query gets a default view instead of a search: up to five
            // readable jobs, the five newest readable scripts, then pending Git changes.
            if (string.IsNullOrWhiteSpace(request.Query))
            {
                var principal = context.GetHttpContext().User;
                // Permissions are taken from the caller's "PSUPermission" claims and passed with
                // the principal for the per-item read checks.
                var permissions = principal.Claims
                    .Where(claim => claim.Type == "PSUPermission")
                    .Select(claim => claim.Value)
                    .ToArray();
                var searchRequest = new SearchRequest(
                    string.Empty, principal, permissions, 5);
                var jobs = await SearchPermissions.GetReadableJobsAsync(
                    _database, _permissionHandler, searchRequest,
                    null, context.CancellationToken);
                // The jobs group is added only when at least one job is readable, but the scripts
                // group is always added, even when it is empty.
                if (jobs.Count > 0)
                {
                    var group = new ConsoleSearchGroup
                    {
                        Label = _localizer["Jobs"],
                        Order = 0
                    };
                    group.Items.Add(jobs.Select(job => new ConsoleSearchItem
                    {
                        Title = $"Job #{job.Id}",
                        Description = job.ScriptFullPath ?? string.Empty,
                        Link = $"/admin/jobs/{job.Id}"
                    }));
                    results.Groups.Add(group);
                }
                var scripts = new ConsoleSearchGroup
                {
                    Label = _localizer["Scripts"],
                    Order = 1
                };
                // Scripts without a full path or that the caller cannot read are dropped, and the
                // rest are sorted newest first by creation time. The title falls back to the full
                // path when Name is null, and the full path is escaped as one segment, so
                // "a/b.ps1" links to "/admin/scripts/a%2Fb.ps1".
                scripts.Items.Add((await _scriptService.GetAll())
                    .Where(script => !string.IsNullOrWhiteSpace(script.FullPath))
                    .Where(script => SearchPermissions.CanReadScript(
                        _permissionHandler, searchRequest, script))
                    .OrderByDescending(script => script.CreatedTime)
                    .Take(5)
                    .Select(script => new ConsoleSearchItem
                    {
                        Title = script.Name ?? script.FullPath,
                        Description = script.Description ?? string.Empty,
                        Link = "/admin/scripts/" + Uri.EscapeDataString(script.FullPath)
                    }));
                results.Groups.Add(scripts);
                await AddPendingChangesAsync(results, string.Empty, principal);
                return results;
            }
            // A non-empty query is passed untrimmed to the search service, and each group it
            // yields becomes one output group with the same label and order.
            await foreach (var group in _searchService.SearchAsync(
                request.Query, context.GetHttpContext().User, context.CancellationToken))
            {
                var outputGroup = new ConsoleSearchGroup
                {
                    Label = group.DisplayName,
                    Order = group.Order
                };
                // ActionContent is filled only for results whose action is ShowModal; all other
                // results get an empty string.
                outputGroup.Items.Add(group.Results.Select(item => new ConsoleSearchItem
                {
                    Title = item.Title,
                    Description = item.Description ?? string.Empty,
                    Link = item.Link,
                    ActionContent = item.Action
                        == SearchResultAction.ShowModal
                            ? item.ActionContent ?? string.Empty
                            : string.Empty
                }));
                results.Groups.Add(outputGroup);
            }
            // Pending changes are matched against the trimmed query.
            await AddPendingChangesAsync(results, request.Query.Trim(), context.GetHttpContext().User);
            return results;
        }

        /// <summary>
        /// Appends a group of up to five uncommitted Git changes. Nothing is added when Git sync is
        /// off, when the caller lacks "settings.gitstatus/read", or when no change matches.
        /// </summary>
        private async Task AddPendingChangesAsync(
            ConsoleSearchResults results, string query, System.Security.Claims.ClaimsPrincipal principal)
        {
            if (!_gitSyncService.IsEnabled ||
                !await _permissionHandler.IsAuthorized(
                    principal, "settings.gitstatus/read", null))
            {
                return;
            }
            // Directories and blank paths are skipped, and each path is normalised to forward
            // slashes with no leading slash. For example "\scripts\a.ps1" becomes "scripts/a.ps1",
            // with name "a.ps1" and directory "scripts". With a query, a change is kept only if
            // its name or directory contains the query, ignoring case.
            var changes = _gitService.GetUncommittedChanges()
                .Where(change => !change.IsDirectory && !string.IsNullOrWhiteSpace(change.Path))
                .Select(change => change.Path.Replace('\\', '/').TrimStart('/'))
                .Select(path => (
                    Path: path,
                    Name: System.IO.Path.GetFileName(path),
                    Directory: System.IO.Path.GetDirectoryName(path)?.Replace('\\', '/') ?? string.Empty))
                .Where(change => string.IsNullOrWhiteSpace(query) ||
                    change.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    change.Directory.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Take(5)
                .ToArray();
            if (changes.Length == 0)
            {
                return;
            }
            var permissions = principal.Claims
                .Where(claim => claim.Type == "PSUPermission")
                .Select(claim => claim.Value)
                .ToArray();
            var searchRequest = new SearchRequest(query, principal, permissions, 5);
            // The readable scripts are loaded only after at least one change is found, so a caller
            // without pending changes does not trigger a script listing.
            var scripts = (await _scriptService.GetAll())
                .Where(script => !string.IsNullOrWhiteSpace(script.FullPath))
                .Where(script => SearchPermissions.CanReadScript(
                    _permissionHandler, searchRequest, script))
                .ToArray();
            // Order 2 places the group after jobs (0) and scripts (1) in the default view; with a
            // query it gets -1, below the other fixed orders used here.
            var group = new ConsoleSearchGroup
            {
                Label = _localizer["PendingChanges"],
                Order = string.IsNullOrWhiteSpace(query) ? 2 : -1
            };
            foreach (var change in changes)
            {
                // Files under ".universal/" are never matched to a script. Other paths are
                // compared case-insensitively with each readable script's normalised full path or
                // name, and the first match wins.
                var script = change.Path.StartsWith(".universal/", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : scripts.FirstOrDefault(candidate =>
                    string.Equals(
                        candidate.FullPath?.Replace('\\', '/').TrimStart('/'),
                        change.Path,
                        StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(
                        candidate.Name?.Replace('\\', '/').TrimStart('/'),
                        change.Path,
                        StringComparison.OrdinalIgnoreCase));
                // A change linked to a readable script opens that script's page; any other change
                // links to the files page.
                group.Items.Add(new ConsoleSearchItem
                {
                    Title = change.Name,
                    Description = change.Directory,
                    Link = script == null
                        ? "/admin/files"
                        : "/admin/scripts/" + Uri.EscapeDataString(script.FullPath.Replace('\\', '/'))
                });
            }
            results.Groups.Add(group);
        }

        /// <summary>
        /// Both ServerId and DisplayName carry the node name. The only protocol version reported is
        /// "v1", and the server time is the UTC clock at the moment of the call.
        /// </summary>
        public override Task<ServerInfo> GetServerInfo(
            GetServerInfoRequest request, ServerCallContext context) =>
            Task.FromResult(new ServerInfo
            {
                ServerId = _nodeNameService.GetNodeName(),
                DisplayName = _nodeNameService.GetNodeName(),
                ServerVersion = _updateCheckService.GetCurrentVersion(),
                ProtocolVersion = "v1",
                ServerTime = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(DateTime.UtcNow),
                SupportedProtocolVersions = { "v1" }
            });
    }
}
