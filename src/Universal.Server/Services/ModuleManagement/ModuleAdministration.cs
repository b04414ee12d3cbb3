/*
 * Serves module administration for the admin API: listing installed and custom modules, searching
 * package galleries, queuing installs, managing package sources, and reading, saving, deleting and
 * reloading module definitions. Each public method goes through RequireAsync, which checks
 * cancellation, resolves the caller's identity and then tests a "resource/access" permission;
 * changing calls except ReloadAsync also require EditableAsync. Lists are narrowed by Search,
 * optionally sorted, and cut into pages by PageOf, whose continuation token is the next offset.
 * Saves and deletes run inside ManagementModelMutation.RunWithConfigurationAsync and reject stale
 * edits by comparing Revision values; Project turns stored modules into response messages.
 */
using System.Linq.Expressions;
using System.Management.Automation;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PowerShellUniversal;
using PowerShellUniversal.Configuration;
using PowerShellUniversal.Services;
using UniversalAutomation;
using UniversalAutomation.Services;
using UniversalAutomation.Common.Interfaces;
using A = PowerShellUniversal;

namespace Universal.Server.Services.ModuleManagement;

internal sealed class ModuleAdministration
{
    private readonly A.IDatabase _database;
    private readonly A.Platform.IModelService<A.Module> _models;
    private readonly A.Services.IPermissionHandler _permissions;
    private readonly A.IIntegratedRequestContextAccessor _requestContext;
    private readonly A.IModuleService _moduleService;
    private readonly UniversalAutomation.IJobService _jobs;
    private readonly UniversalAutomation.IUniversalConfigurationService _universalConfiguration;
    private readonly A.IConfigurationService _configuration;
    private readonly UniversalAutomation.IGitSyncService _gitSync;
    private readonly A.IGitSettingsService _gitSettings;
    private readonly A.INodeNameService _nodeName;
    private readonly Microsoft.Extensions.Logging.ILogger<ModuleAdministration> _logger;
    private readonly A.IConfigurationFileSync _files;
    private readonly UniversalAutomation.Common.Interfaces.ILicenseService _licenses;

    public ModuleAdministration(A.IDatabase database, A.Platform.IModelService<A.Module> models, A.Services.IPermissionHandler permissions, A.IIntegratedRequestContextAccessor requestContext, A.IModuleService moduleService, UniversalAutomation.IJobService jobs, UniversalAutomation.IUniversalConfigurationService universalConfiguration, A.IConfigurationService configuration, UniversalAutomation.IGitSyncService gitSync, A.IGitSettingsService gitSettings, A.INodeNameService nodeName, Microsoft.Extensions.Logging.ILogger<ModuleAdministration> logger, A.IConfigurationFileSync files, UniversalAutomation.Common.Interfaces.ILicenseService licenses)
    {
        _database = database;
        _models = models;
        _permissions = permissions;
        _requestContext = requestContext;
        _moduleService = moduleService;
        _jobs = jobs;
        _universalConfiguration = universalConfiguration;
        _configuration = configuration;
        _gitSync = gitSync;
        _gitSettings = gitSettings;
        _nodeName = nodeName;
        _logger = logger;
        _files = files;
        _licenses = licenses;
    }

    /// <summary>
    /// Requires module read access, then reports which actions the caller may take. CanInstall uses
    /// the same "update" permission as CanUpdate. CheckForUpdates falls back to false when there is
    /// no settings row, and Environments holds each distinct non-blank environment across all
    /// modules.
    /// </summary>
    public async Task<ModuleOptions> GetOptionsAsync(ClaimsPrincipal caller, CancellationToken token)
    {
        await RequireAsync(caller, "platform.modules", "read", token);

        return new ModuleOptions
        {
            CanCreate = await AuthorizedAsync(caller, "platform.modules", "create"),
            CanUpdate = await AuthorizedAsync(caller, "platform.modules", "update"),
            CanDelete = await AuthorizedAsync(caller, "platform.modules", "delete"),
            CanEdit = await EditableAsync(),
            CanInstall = await AuthorizedAsync(caller, "platform.modules", "update"),
            CanViewSources = await AuthorizedAsync(caller, "platform.repositories", "read"),
            CanCreateSources = await AuthorizedAsync(caller, "platform.repositories", "create"),
            CanDeleteSources = await AuthorizedAsync(caller, "platform.repositories", "delete"),
            CanViewFiles = await AuthorizedAsync(caller, "settings.files", "read"),
            CheckForUpdates = _database.Settings.FirstOrDefault()?.CheckForModuleUpdates ?? false,
            Environments = {
                (await _models.GetAll()).Select(item => item.Environment).Where(environment => !string.IsNullOrWhiteSpace(environment)).Distinct()
            },
            Tags = { AvailableTags }
        };
    }

    /// <summary>
    /// Installed modules can be filtered by exact, case-sensitive environment, then by a
    /// case-insensitive substring match on name, description, path or version, before Page sorts
    /// and slices them.
    /// </summary>
    public async Task<ModuleList> ListInstalledAsync(ClaimsPrincipal caller, ModuleRequest request, CancellationToken token)
    {
        await RequireAsync(caller, "platform.modules", "read", token);
        var items = await _models.GetAll();
        IEnumerable<A.Module> list = items;
        if (!string.IsNullOrWhiteSpace(request.Environment))
        {
            list = list.Where(item => item.Environment == request.Environment);
        }
        list = Search(list, request.Search, item => new[] { item.Name, item.Description, item.Path, item.Version });
        // An unknown or empty sort key yields a null selector, which makes Page keep the order
        // returned by the model service.
        Func<A.Module, string> selector = request.Sort switch
        {
            "name" => item => item.Name,
            "description" => item => item.Description,
            "path" => item => item.Path,
            "version" => item => item.Version,
            "updated_version" => item => item.UpdatedVersion,
            "environment" => item => item.Environment,
            _ => null
        };
        return Page(list, selector, request);
    }

    /// <summary>
    /// Lists only modules that are not read-only, with no environment filter. Sorting by
    /// "dependencies" compares the joined list, so ["A", "B"] sorts as the string "A, B".
    /// </summary>
    public async Task<ModuleList> ListCustomAsync(ClaimsPrincipal caller, ModuleRequest request, CancellationToken token)
    {
        await RequireAsync(caller, "platform.modules", "read", token);
        var items = await _models.GetAll();
        IEnumerable<A.Module> list = items.Where(item => !item.ReadOnly);
        list = Search(list, request.Search, item => new[] { item.Name, item.Description, item.Version });
        Func<A.Module, string> selector = request.Sort switch
        {
            "name" => item => item.Name,
            "version" => item => item.Version,
            "dependencies" => item => string.Join(", ", item.Dependencies ?? []),
            _ => null
        };
        return Page(list, selector, request);
    }

    /// <summary>
    /// Searches the curated gallery or a named repository and pages the results in memory. Gallery
    /// failures are returned in the Error field with a total count of zero instead of being raised
    /// as RPC errors; only cancellation still propagates.
    /// </summary>
    public async Task<DiscoverModulesResponse> DiscoverAsync(ClaimsPrincipal caller, DiscoverModulesRequest request, CancellationToken token)
    {
        await RequireAsync(caller, "platform.modules", "read", token);
        var response = new DiscoverModulesResponse();
        IEnumerable<A.Module> values;
        try
        {
            // A blank search becomes null. The repository search then receives "" in its place,
            // while the curated gallery search receives the null.
            var search = string.IsNullOrWhiteSpace(request.Search) ? null : request.Search;
            IEnumerable<A.Module> found = request.Curated
                ? await _moduleService.FindModuleInGallery(search, request.Tags.ToList())
                : await _moduleService.FindModule(
                    string.IsNullOrWhiteSpace(request.Repository) ? DefaultRepository : request.Repository,
                    search ?? "", request.Prerelease, request.Tags.ToList(),
                    string.IsNullOrWhiteSpace(request.Version) ? null : request.Version);
            values = found;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Logged as a warning because the failure is reported to the client inside the
            // response.
            _logger.LogWarning(error, "Module discovery failed.");
            response.Error = error.Message;
            response.Page = new PageInfo
            {
                TotalCount = 0,
                TotalCountIsExact = true
            };
            return response;
        }
        // The gallery calls take no token, so cancellation is checked again once they return,
        // before sorting.
        token.ThrowIfCancellationRequested();
        Func<A.Module, string> selector = request.Sort switch
        {
            "name" => item => item.Name,
            "description" => item => item.Description,
            "version" => item => item.Version,
            _ => null
        };
        // These sorts use the default string comparer, unlike Page, which sorts with
        // OrdinalIgnoreCase.
        var ordered = selector == null
            ? values.ToArray()
            : (request.Descending ? values.OrderByDescending(selector) : values.OrderBy(selector)).ToArray();
        var (skip, take) = Universal.Server.Services.Admin.AdminGrpc.Page(request.Page);
        response.Page = PageOf(ordered.Length, skip, take);
        response.Items.Add(ordered.Skip(skip).Take(take).Select(item =>
        {
            var catalog = new ModuleCatalogItem
            {
                Name = item.Name ?? "",
                Description = item.Description ?? "",
                Version = item.Version ?? "",
                PackageVersion = item.PackageVersion ?? "",
                Repository = item.Repository ?? "",
                Prerelease = item.Prerelease,
                IsLocal = item.IsLocal,
                ProjectUri = SafeUri(item.ProjectUri),
                IconUri = SafeUri(item.IconUri)
            };
            catalog.Tags.Add(item.Tags ?? []);
            return catalog;
        }));
        return response;
    }

    /// <summary>
    /// Only queues a background job and returns; a failed install does not surface in this call.
    /// The lambda captures plain locals rather than the request message.
    /// </summary>
    public async Task InstallAsync(ClaimsPrincipal caller, InstallGalleryModuleRequest request, CancellationToken token)
    {
        await RequireAsync(caller, "platform.modules", "update", token);
        if (!await EditableAsync()) throw Precondition("Module.ConsoleReadOnly");
        var name = request.Name.Trim();
        if (string.IsNullOrWhiteSpace(name)) throw Universal.Server.Services.Admin.AdminGrpc.Invalid("Module.NameRequired");
        // Repository choice: a given name is used as is; a blank name with Curated set becomes
        // PSGallery; a blank name without Curated is passed as null.
        string repository = string.IsNullOrWhiteSpace(request.Repository) ? request.Curated ? DefaultRepository : null : request.Repository;
        string version = string.IsNullOrWhiteSpace(request.Version) ? null : request.Version;
        bool prerelease = request.Prerelease;
        bool allUsers = request.AllUsers;
        _jobs.Enqueue<A.IModuleService>(service => service.SaveModule(repository, name, version, prerelease, allUsers, true));
    }


    /// <summary>
    /// Callers who can read repositories get full detail: URLs are returned and searched. Anyone
    /// else needs module read access and sees names and the trusted flag only, with Url left empty.
    /// </summary>
    public async Task<ModuleSourceList> ListSourcesAsync(ClaimsPrincipal caller, ModuleRequest request, CancellationToken token)
    {
        var detailed = await AuthorizedAsync(caller, "platform.repositories", "read");
        await RequireAsync(caller, detailed ? "platform.repositories" : "platform.modules", "read", token);
        // Repositories with blank names are skipped.
        IEnumerable<A.ResourceRepository> items = _moduleService.GetRepositories().Where(item => !string.IsNullOrWhiteSpace(item.Name));
        items = Search(items, request.Search, item => detailed ? [item.Name, item.Url] : [item.Name]);
        var all = items.ToArray();
        var (skip, take) = Universal.Server.Services.Admin.AdminGrpc.Page(request.Page);
        var page = new ModuleSourceList { Page = PageOf(all.Length, skip, take) };
        page.Items.Add(all.Skip(skip).Take(take).Select(item => new ModuleSourceDefinition
        {
            Name = item.Name ?? "",
            Url = detailed ? item.Url ?? "" : "",
            Trusted = item.Trusted
        }));
        return page;
    }

    /// <summary>
    /// Needs repository create access and an editable console. Name and URL are trimmed and both
    /// must be non-blank. A name already registered, compared ignoring case, is rejected before the
    /// service is called.
    /// </summary>
    public async Task<ModuleSourceDefinition> RegisterSourceAsync(ClaimsPrincipal caller, RegisterModuleSourceRequest request, CancellationToken token)
    {
        await RequireAsync(caller, "platform.repositories", "create", token);
        if (!await EditableAsync()) throw Precondition("Module.ConsoleReadOnly");
        var source = request.Source ?? throw Universal.Server.Services.Admin.AdminGrpc.Invalid("Module.SourceRequired");
        var name = source.Name.Trim();
        var url = source.Url.Trim();
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(url)) throw Universal.Server.Services.Admin.AdminGrpc.Invalid("Module.SourceRequired");
        if (_moduleService.GetRepositories().Any(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))) throw Universal.Server.Services.Admin.AdminGrpc.Invalid("Module.SourceExists");
        try
        {
            await _moduleService.RegisterRepository(new A.ResourceRepository { Name = name, Url = url });
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogWarning(error, "Registering module source {Source} failed.", name);
            // Service failures reach the client as InvalidArgument carrying the service's message.
            throw Universal.Server.Services.Admin.AdminGrpc.Invalid(error.Message);
        }
        // The returned definition leaves Trusted at its default, false.
        return new ModuleSourceDefinition { Name = name, Url = url };
    }

    public async Task UnregisterSourceAsync(ClaimsPrincipal caller, ModuleRequest request, CancellationToken token)
    {
        await RequireAsync(caller, "platform.repositories", "delete", token);
        if (!await EditableAsync()) throw Precondition("Module.ConsoleReadOnly");
        // Matches the source by name, ignoring case; a missing source gives NotFound.
        var repository = _moduleService.GetRepositories().FirstOrDefault(item => string.Equals(item.Name, request.Name, StringComparison.OrdinalIgnoreCase)) ?? throw Universal.Server.Services.Admin.AdminGrpc.NotFound("Module source");
        try { await _moduleService.UnregisterRepository(repository); }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogWarning(error, "Unregistering module source {Source} failed.", request.Name);
            throw Universal.Server.Services.Admin.AdminGrpc.Invalid(error.Message);
        }
    }

    /// <summary>
    /// A request with a name but no Id is resolved by exact, case-sensitive name; anything else is
    /// loaded by Id. The result includes content and the files root.
    /// </summary>
    public async Task<ModuleDefinition> GetAsync(ClaimsPrincipal caller, ModuleRequest request, CancellationToken token)
    {
        await RequireAsync(caller, "platform.modules", "read", token);
        A.Module item;
        if (string.IsNullOrWhiteSpace(request.Id) && !string.IsNullOrWhiteSpace(request.Name))
        {
            var all = (await _models.GetAll()).ToArray();
            // With file sync off, the first writable module of that name wins. With it on, the
            // first match among modules that carry a revision and that
            // ModuleConfigService.GetActiveModules reports as active wins.
            item = (!_files.Enabled
                ? all.FirstOrDefault(module => !module.ReadOnly && string.Equals(module.Name, request.Name, StringComparison.Ordinal))
                : ModuleConfigService.GetActiveModules(all.Where(module => module.Revision != null), _configuration.GetSettings().Data.Module, _licenses)
                    .FirstOrDefault(module => string.Equals(module.Name, request.Name, StringComparison.Ordinal)))
                ?? all.Where(module => !module.ReadOnly && string.Equals(module.Name, request.Name, StringComparison.Ordinal))
                    .OrderByDescending(module => System.Version.TryParse(module.Version, out var version) ? version : new System.Version())
                    .FirstOrDefault()
                ?? throw Universal.Server.Services.Admin.AdminGrpc.NotFound("Module");
        }
        else
        {
            item = await DefinitionAsync(request.Id);
        }
        return Project(item, true);
    }

    /// <summary>
    /// A blank Id means create, which needs "create" permission; any other Id means update, which
    /// needs "update" permission.
    /// </summary>
    public async Task<ModuleDefinition> SaveAsync(ClaimsPrincipal caller, SaveModuleRequest request, CancellationToken token)
    {
        var input = request.Definition ?? throw Universal.Server.Services.Admin.AdminGrpc.Invalid("Module.Required");
        var create = string.IsNullOrWhiteSpace(input.Id);
        await RequireAsync(caller, "platform.modules", create ? "create" : "update", token);
        if (!await EditableAsync()) throw Precondition("Module.ConsoleReadOnly");
        var paths = request.UpdateMask?.Paths ?? [];
        // Every mask path must be in Fields, and an update needs at least one path. A create
        // ignores the mask and applies all five fields.
        if (paths.Any(field => !Fields.Contains(field)) || !create && paths.Count == 0) throw Universal.Server.Services.Admin.AdminGrpc.Invalid("Module.InvalidMask");
        return await PowerShellUniversal.Platform.ManagementModelMutation.RunWithConfigurationAsync(async () =>
        {
            var original = create ? new A.Module() : await DefinitionAsync(input.Id);
            // A fresh module is never read-only, so this check rejects only updates to read-only
            // modules.
            if (original.ReadOnly) throw Precondition("Module.ReadOnly");
            if (!create)
            {
                // The expected revision must match the stored module's current revision, so edits
                // based on an older read fail with Aborted.
                CheckRevision(original, request.ExpectedRevision);
            }
            // Copies every property so that fields outside the mask keep their stored values. Tags
            // and Dependencies are copied into new lists.
            var item = new A.Module
            {
                Id = original.Id,
                Name = original.Name,
                Description = original.Description,
                Version = original.Version,
                Path = original.Path,
                Environment = original.Environment,
                ReadOnly = original.ReadOnly,
                Tags = original.Tags?.ToList(),
                Content = original.Content,
                ManifestContent = original.ManifestContent,
                Source = original.Source,
                Dependencies = original.Dependencies?.ToList(),
                UpdatedVersion = original.UpdatedVersion,
                Loaded = original.Loaded,
                Licensed = original.Licensed,
                Repository = original.Repository,
                Prerelease = original.Prerelease,
                Extension = original.Extension,
                Url = original.Url,
                Downloads = original.Downloads,
                ProjectUri = original.ProjectUri,
                IconUri = original.IconUri,
                LastUpdateCheck = original.LastUpdateCheck,
                Revision = original.Revision,
                ComputerId = original.ComputerId
            };
            if (create || paths.Contains("name")) item.Name = input.Name.Trim();
            if (create || paths.Contains("description")) item.Description = input.Description;
            if (create || paths.Contains("version")) item.Version = input.Version.Trim();
            if (create || paths.Contains("content")) item.Content = input.Content;
            // On create, an empty manifest is stored as null. On update, an empty string is stored
            // as given.
            if (create || paths.Contains("manifest_content")) item.ManifestContent = create && string.IsNullOrEmpty(input.ManifestContent) ? null : input.ManifestContent;
            // Name and version are checked after trimming, and only when they are being set.
            if ((create || paths.Contains("name")) && !IsValidName(item.Name)) throw Universal.Server.Services.Admin.AdminGrpc.Invalid("Module.InvalidName");
            if ((create || paths.Contains("version")) && !System.Version.TryParse(item.Version, out _)) throw Universal.Server.Services.Admin.AdminGrpc.Invalid("Module.InvalidVersion");
            // Name and version together must be unique, ignoring case, among modules other than
            // the one being saved.
            if (create || paths.Contains("name") || paths.Contains("version"))
            {
                if ((await _models.GetAll()).Any(existing => existing.Id != original.Id && string.Equals(existing.Name, item.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(existing.Version, item.Version, StringComparison.OrdinalIgnoreCase))) throw Universal.Server.Services.Admin.AdminGrpc.Invalid("Module.Duplicate");
            }
            try
            {
                // Service errors are mapped to gRPC statuses. Argument, access and validation
                // errors become InvalidArgument, and configuration conflicts become Aborted.
                return Project(create ? await _models.CreateAsync(item) : await _models.UpdateAsync(item), true);
            }
            catch (Exception error) when (error is ArgumentException or UnauthorizedAccessException)
            {
                throw Universal.Server.Services.Admin.AdminGrpc.Invalid(error.Message);
            }
            catch (ConfigurationModuleConflictException conflict)
            {
                throw new RpcException(new Status(StatusCode.Aborted, conflict.Message));
            }
            catch (System.ComponentModel.DataAnnotations.ValidationException error)
            {
                throw Universal.Server.Services.Admin.AdminGrpc.Invalid(error.Message);
            }
        }, token);
    }

    /// <summary>
    /// Needs delete permission and an editable console. Read-only modules are refused, and
    /// CheckRevision runs inside the configuration mutation before the delete.
    /// </summary>
    public async Task DeleteAsync(ClaimsPrincipal caller, ModuleRequest request, CancellationToken token)
    {
        await RequireAsync(caller, "platform.modules", "delete", token);
        if (!await EditableAsync()) throw Precondition("Module.ConsoleReadOnly");
        await A.Platform.ManagementModelMutation.RunWithConfigurationAsync(async () =>
        {
            var item = await DefinitionAsync(request.Id);
            if (item.ReadOnly) throw Precondition("Module.ReadOnly");
            // A blank revision also fails CheckRevision, so a delete without a revision is always
            // aborted.
            CheckRevision(item, request.Revision);
            try
            {
                await _models.DeleteAsync(item);
            }
            catch (A.ConfigurationModuleConflictException conflict)
            {
                throw new RpcException(new Status(StatusCode.Aborted, conflict.Message));
            }
            catch (System.ComponentModel.DataAnnotations.ValidationException error)
            {
                throw Universal.Server.Services.Admin.AdminGrpc.Invalid(error.Message);
            }
        }, token);
    }

    /// <summary>
    /// Needs update permission but does not check EditableAsync. It pushes the stored module back
    /// through configuration sync.
    /// </summary>
    public async Task ReloadAsync(ClaimsPrincipal caller, ModuleRequest request, CancellationToken token)
    {
        await RequireAsync(caller, "platform.modules", "update", token);
        var item = await DefinitionAsync(request.Id);
        if (item.ReadOnly) throw Precondition("Module.ReadOnly");
        if (_files.Enabled)
        {
            // With file sync on, a licensed module must still hold a valid license, and a module
            // that carries a revision must be among the active ones, or the reload is refused.
            if (item.Licensed && !_licenses.IsModuleLicensed(item)) throw Precondition("ModulePackageUnlicensed");
            if (item.Revision != null && !ModuleConfigService.GetActiveModules((await _models.GetAll()).Where(module => module.Revision != null), _configuration.GetSettings().Data.Module, _licenses).Any(module => module.Id == item.Id)) throw Precondition("ModulePackageInactive");
        }
        try
        {
            // Uses CancellationToken.None, so the client's token does not cancel a sync once it
            // has started.
            await _universalConfiguration.SyncAsync(item, false, CancellationToken.None);
        }
        catch (A.ConfigurationModuleConflictException conflict)
        {
            throw new RpcException(new Status(StatusCode.Aborted, conflict.Message));
        }
        catch (System.ComponentModel.DataAnnotations.ValidationException error)
        {
            throw Universal.Server.Services.Admin.AdminGrpc.Invalid(error.Message);
        }
    }


    /// <summary>
    /// The token is the next offset while items remain. For example, count 25, skip 10 and take 10
    /// give "20", while skip 20 and take 10 give "", because 30 is not below 25.
    /// </summary>
    private static PageInfo PageOf(int count, int skip, int take) => new()
    {
        TotalCount = count,
        TotalCountIsExact = true,
        ContinuationToken = skip + take < count ? (skip + take).ToString() : ""
    };

    /// <summary>
    /// Sorts with OrdinalIgnoreCase when a selector is given, slices the result by the request's
    /// page and projects each item without content.
    /// </summary>
    private ModuleList Page(IEnumerable<A.Module> items, Func<A.Module, string> selector, ModuleRequest request)
    {
        var all = selector == null ? items.ToArray() : (request.Descending ? items.OrderByDescending(selector, StringComparer.OrdinalIgnoreCase) : items.OrderBy(selector, StringComparer.OrdinalIgnoreCase)).ToArray();
        var (skip, take) = Universal.Server.Services.Admin.AdminGrpc.Page(request.Page);
        var page = new ModuleList { Page = PageOf(all.Length, skip, take) };
        page.Items.Add(all.Skip(skip).Take(take).Select(item => Project(item, false)));
        return page;
    }

    /// <summary>
    /// A blank search returns everything. Otherwise an item matches when any of its non-null fields
    /// contains the search text, ignoring case.
    /// </summary>
    private static IEnumerable<T> Search<T>(IEnumerable<T> items, string search, Func<T, string[]> fields) => string.IsNullOrWhiteSpace(search) ? items : items.Where(item => fields(item).Any(field => field?.Contains(search, StringComparison.OrdinalIgnoreCase) == true));
    /// <summary>
    /// Rejects blank names, invalid file-name characters, "..", and names ending in ".psm1" or
    /// ".psd1". For example, "My.Tools" passes, while "a..b" and "Tools.psm1" fail.
    /// </summary>
    private static bool IsValidName(string name) => !string.IsNullOrWhiteSpace(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !name.Contains("..", StringComparison.Ordinal) && !name.EndsWith(".psm1", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".psd1", StringComparison.OrdinalIgnoreCase);
    private static string SafeUri(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" ? uri.AbsoluteUri : "";
    /// <summary>
    /// The update-mask paths SaveAsync accepts, in snake_case.
    /// </summary>
    private static readonly HashSet<string> Fields = ["name", "description", "version", "content", "manifest_content"];
    /// <summary>
    /// The fixed tag list returned in ModuleOptions.
    /// </summary>
    private static readonly string[] AvailableTags = ["PowerShellUniversal", "API", "App", "Script", "Widget", "Terminal", "Logging Target", "Trigger", "Workflow", "Health Check"];
    private const string DefaultRepository = "PSGallery";

    /// <summary>
    /// Order matters: cancellation is checked first, then identity, so an unknown caller gets
    /// Unauthenticated or PermissionDenied before any permission lookup.
    /// </summary>
    private async Task RequireAsync(ClaimsPrincipal caller, string resource, string access, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        await IdentityAsync(caller);
        if (!await AuthorizedAsync(caller, resource, access)) throw Denied();
    }

    /// <summary>
    /// RequireAsync calls this for its checks. A request-context identity with a positive Id must
    /// exist in the database. Otherwise the claims principal must be authenticated and match an
    /// identity by name whose Id is positive.
    /// </summary>
    private async Task<A.Identity> IdentityAsync(ClaimsPrincipal caller)
    {
        if (_requestContext.Current?.Identity is { Id: > 0 } current)
        {
            return await _database.GetTable<A.Identity>().GetAsync(current.Id) ?? throw Denied();
        }
        if (caller.Identity?.IsAuthenticated != true) throw new RpcException(new Status(StatusCode.Unauthenticated, "Unauthenticated"));
        var identity = await _database.GetTable<A.Identity>().FirstOrDefaultAsync(item => item.Name == caller.Identity.Name) ?? throw Denied();
        if (identity.Id <= 0) throw Denied();
        return identity;
    }

    /// <summary>
    /// Builds permission strings such as "platform.modules/read". When the request context has both
    /// an identity name and a permission set, those are checked; otherwise the claims principal is.
    /// </summary>
    private Task<bool> AuthorizedAsync(ClaimsPrincipal caller, string resource, string access) => _requestContext.Current is { Identity.Name: { } name, Permissions: { } permissions } ? Task.FromResult(_permissions.IsAuthorized(name, permissions, resource + "/" + access)) : _permissions.IsAuthorized(caller, resource + "/" + access);
    private Task<bool> EditableAsync() => Universal.Server.Services.Admin.AdminConsoleEditability.CanEditAsync(_configuration, _gitSync, _gitSettings, _nodeName, _database);

    /// <summary>
    /// ParseId handles the text id, and a missing module becomes NotFound.
    /// </summary>
    private async Task<A.Module> DefinitionAsync(string id)
    {
        return await _models.Get(new A.LongRequest(Universal.Server.Services.Admin.AdminGrpc.ParseId(id, "id"))) ?? throw Universal.Server.Services.Admin.AdminGrpc.NotFound("Module");
    }

    /// <summary>
    /// An Id of 0 is sent as "". Content, manifest and files root are filled only when
    /// includeContent is set, and NameReadOnly is true whenever file sync is on.
    /// </summary>
    internal ModuleDefinition Project(A.Module item, bool includeContent)
    {
        var value = new ModuleDefinition
        {
            Id = item.Id == 0 ? "" : item.Id.ToString(),
            Name = item.Name ?? "",
            Description = item.Description ?? "",
            Version = item.Version ?? "",
            Path = item.Path ?? "",
            Environment = item.Environment ?? "",
            ReadOnly = item.ReadOnly,
            Content = includeContent ? item.Content ?? "" : "",
            ManifestContent = includeContent ? item.ManifestContent ?? "" : "",
            Extension = item.Extension,
            UpdatedVersion = item.UpdatedVersion ?? "",
            FilesRoot = includeContent ? FilesRoot(item) : "",
            Revision = Revision(item),
            NameReadOnly = _files.Enabled
        };
        value.Dependencies.Add(item.Dependencies ?? []);
        return value;
    }

    /// <summary>
    /// Gives the module's directory relative to the repository directory, with forward slashes. For
    /// example, with a repository at /data/repo and a module file at
    /// /data/repo/Modules/Tools/Tools.psm1, the result is "Modules/Tools".
    /// </summary>
    internal string FilesRoot(A.Module item)
    {
        if (string.IsNullOrWhiteSpace(item.Path)) return "";
        try
        {
            var fullDirectory = Path.GetDirectoryName(_files.GetModulePath(item));
            if (string.IsNullOrEmpty(fullDirectory)) return "";
            var relative = Path.GetRelativePath(_configuration.RepositoryDirectory, fullDirectory);
            // Returns "" when the directory is the repository root itself, when it lies outside
            // the repository (a path starting with ".."), or when the relative path is still
            // rooted, as happens across drives.
            return relative is "." or ".." || Path.IsPathRooted(relative) || relative.StartsWith("../", StringComparison.Ordinal) || relative.StartsWith("..\\", StringComparison.Ordinal) ? "" : relative.Replace('\\', '/');
        }
        catch (ArgumentException)
        {
            return "";
        }
    }

    /// <summary>
    /// A stored revision is returned as is. Otherwise the revision is the Base64 SHA-256 hash of
    /// the JSON form of the listed fields, so changing tags or other unlisted properties leaves it
    /// unchanged.
    /// </summary>
    internal static string Revision(A.Module item)
    {
        if (item.Revision != null) return item.Revision;
        using var sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { item.Id, item.Name, item.Description, item.Version, item.Path, item.Environment, item.ReadOnly, item.Content, item.ManifestContent, item.Extension, item.Dependencies, item.UpdatedVersion }))));
    }

    /// <summary>
    /// Both a blank revision and a mismatched one raise Aborted with "Module.RevisionChanged".
    /// </summary>
    private static void CheckRevision(A.Module item, string revision)
    {
        if (string.IsNullOrWhiteSpace(revision) || Revision(item) != revision)
        {
            throw new RpcException(new Status(StatusCode.Aborted, "Module.RevisionChanged"));
        }
    }

    /// <summary>
    /// PermissionDenied is used for authorization failures, and FailedPrecondition below for state
    /// that rules out the action, such as a read-only module or console.
    /// </summary>
    private static RpcException Denied() => new(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
    private static RpcException Precondition(string error) => new(new Status(StatusCode.FailedPrecondition, error));
}
