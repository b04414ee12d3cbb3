/*
 * Server side of the admin management gRPC API, holding the many injected model, identity,
 * security and configuration services that its handlers share. Rate limit rules are moved between
 * their stored form, with an endpoint string like "GET:/api/x", and the management message, which
 * splits that string into method and URL. Deleting a rate limit goes either through the database
 * with change tracking or through configuration removal and sync, depending on how rule storage is
 * configured. GrantAppToken first checks permission and editability, then validates, resolves
 * roles and identity, and creates and stores the token inside the write gate. App token listing
 * builds one copy authorization predicate per call and applies it to every mapped token.
 */
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.Collections;
using Grpc.Core;
using PowerShellUniversal;
using PowerShellUniversal.Authentication;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using System.Security.Claims;
using StatusCode = Grpc.Core.StatusCode;
using Identity = PowerShellUniversal.Identity;
using Tag = PowerShellUniversal.Tag;
using AppToken = PowerShellUniversal.AppToken;
using Role = PowerShellUniversal.Role;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminManagementGrpcService : ManagementService.ManagementServiceBase
{
    /// <summary>
    /// Equals 2,097,152 bytes.
    /// </summary>
    private const int MaxFolderFileReadBytes = 2 * 1024 * 1024;
    private const string PermissionRolePrefix = "automation.scripts.";
    /// <summary>
    /// Shared database handle; settings, roles, identities and app tokens are read from or written
    /// to its tables here, and database-backed rate limit rules are deleted through it.
    /// </summary>
    private PowerShellUniversal.IDatabase database;

    private PowerShellUniversal.Platform.IModelService<PowerShellUniversal.ExecutionEnvironment> environments;

    private PowerShellUniversal.Platform.IModelService<Tag> tags;

    private PowerShellUniversal.Platform.IModelService<PowerShellUniversal.Trigger> triggers;

    private PowerShellUniversal.Platform.IModelService<PowerShellUniversal.Role> roles;

    private PowerShellUniversal.Platform.IModelService<PowerShellUniversal.Script> scripts;

    private UniversalAutomation.IIdentityService identities;

    private PowerShellUniversal.IIntegratedRequestContextAccessor integratedRequestContextAccessor;

    private IEnvironmentService environmentService;

    private UniversalAutomation.IPowerShellResolver resolver;

    private PowerShellUniversal.IMultiPwshService multiPwsh;

    private UniversalAutomation.ISecretManagerService secrets;

    private PowerShellUniversal.Services.IPermissionHandler permissions;

    private PowerShellUniversal.IConfigurationService configuration;

    private PowerShellUniversal.IFileService fileService;

    private UniversalAutomation.IGitSyncService gitSync;

    private PowerShellUniversal.IGitSettingsService gitSettings;

    private PowerShellUniversal.INodeNameService nodeName;

    /// <summary>
    /// Receives the constructor's license parameter.
    /// </summary>
    private UniversalAutomation.Common.Interfaces.ILicenseService lfo;

    private PowerShellUniversal.IPublicClient publicClient;

    private UniversalAutomation.IJobProcessManager processes;

    private AdminJobGrpcService scriptRuns;

    private PowerShellUniversal.IUserSettingsService userSettings;

    private PowerShellUniversal.ILogViewerService logViewer;

    private UniversalAutomation.Common.Interfaces.IAppTokenService appTokens;

    private UniversalAutomation.Common.Interfaces.IJwtGenerator jwtGenerator;

    private UniversalAutomation.IJobService jobService;

    private PowerShellUniversal.Platform.IModelService<PowerShellUniversal.ComputerGroup> computerGroups;

    private PowerShellUniversal.Platform.IModelService<PowerShellUniversal.PublishedFolder> publishedFolders;

    private PowerShellUniversal.IComputerService computers;

    private PowerShellUniversal.Platform.ICacheService cache;

    private PowerShellUniversal.IIntegratedAuthCache authCache;

    private IPublishedFolderService folderFiles;

    private PowerShellUniversal.IFeaturesService features;

    private PowerShellUniversal.Platform.IModelService<PowerShellUniversal.Vault> vaults;

    private UniversalAutomation.IUniversalConfigurationService universalConfiguration;

    private PowerShellUniversal.Platform.IModelService<PowerShellUniversal.EndpointDocumentation> apiDocumentation;

    private PowerShellUniversal.Platform.IModelService<PowerShellUniversal.PortalPage> portalPages;

    private PowerShellUniversal.Platform.IModelService<PowerShellUniversal.PortalComponent> portalWidgets;

    private PowerShellUniversal.IPortalResourceService portalResources;

    private PowerShellUniversal.IUrlValidator urlValidator;

    /// <summary>
    /// Tells DeleteRateLimitAsync whether rate limit rules live in the database or in
    /// configuration.
    /// </summary>
    private PowerShellUniversal.Interfaces.IConfigurationPersistencePolicy persistence;

    /// <summary>
    /// Refreshed after a database-side rate limit delete, so the limiter stops applying the removed
    /// rule.
    /// </summary>
    private AspNetCoreRateLimit.IRateLimitOptions rateLimitOptions;

    private PowerShellUniversal.IFolderService folderService;

    /// <summary>
    /// GrantAppToken runs its whole validation and write body through RunAsync on this gate.
    /// </summary>
    private AdminManagementWriteGate writeGate;

    /// <summary>
    /// Checks the HTTP user against the "security.permissions/create" permission with no resource
    /// argument and ends the call with PermissionDenied when it is refused; it returns nothing on
    /// success.
    /// </summary>
    private async Task RequirePermissionCreationAsync(ServerCallContext context)
    {
        bool flag = await this.permissions.IsAuthorized(context.GetHttpContext().User, "security.permissions/create", null);
        if (!flag)
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
    }

    /// <summary>
    /// Splits the stored endpoint into method and URL, for example "GET:/api/x" gives Method "GET"
    /// and Url "/api/x". The long cast drops fractions, so a 90.5 second period is sent as 90.
    /// </summary>
    private static ManagementRateLimitSettings RateLimitSettings(PowerShellUniversal.RateLimitRule rule)
    {
        (string item, string item2) = AdminManagementGrpcService.SplitRateLimitEndpoint(rule.Endpoint);
        return new ManagementRateLimitSettings()
        {
            Method = item,
            Url = item2,
            Limit = rule.Limit,
            PeriodSeconds = (long) rule.Period.TotalSeconds
        };
    }

    /// <summary>
    /// A null endpoint becomes "" and so yields ("", ""). A lone "*" maps to ("*", "*"). Otherwise
    /// the split is at the first colon only, so "GET:/a:b" gives ("GET", "/a:b"), and a string with
    /// no colon becomes the method with an empty URL.
    /// </summary>
    private static (string Method, string Url) SplitRateLimitEndpoint(string? endpoint)
    {
        if (endpoint == null)
            endpoint = "";
        if (endpoint == "*")
            return ("*", "*");
        int length = endpoint.IndexOf(':');
        return (length >= 0 ? endpoint.Substring(0, length) : endpoint, length >= 0 ? endpoint.Substring(length + 1) : "");
    }

    /// <summary>
    /// Builds the stored endpoint form: only when both parts are "*" is the result a lone "*";
    /// ("*", "/api") gives "*:/api" and ("GET", "/x") gives "GET:/x", which SplitRateLimitEndpoint
    /// turns back into the same pair.
    /// </summary>
    private static string JoinRateLimitEndpoint(string method, string url)
    {
        return !(method == "*") || !(url == "*") ? method + ":" + url : "*";
    }

    /// <summary>
    /// Builds a new rule from the given one field by field, so edits to the copy do not touch the
    /// source object. For a null rule the result has Id 0, null strings, Limit 0, ReadOnly false
    /// and a default Period of one minute.
    /// </summary>
    private static PowerShellUniversal.RateLimitRule CopyRateLimit(PowerShellUniversal.RateLimitRule? rule)
    {
        long id = rule?.Id ?? 0L;
        string str1 = rule != null ? rule.Name : null;
        string str2 = rule != null ? rule.Endpoint : null;
        TimeSpan? nullable = rule != null ? new TimeSpan?(rule.Period) : new TimeSpan?();
        TimeSpan timeSpan = nullable ?? TimeSpan.FromMinutes(1.0);
        int num = rule != null ? rule.Limit : 0;
        bool readOnly = rule != null && rule.ReadOnly;
        string str3 = rule != null ? rule.Module : null;
        string str4 = rule != null ? rule.SourceModule : null;
        string str5 = rule != null ? rule.SourceModuleBase : null;
        string str6 = rule != null ? rule.Command : null;
        return new PowerShellUniversal.RateLimitRule()
        {
            Id = id,
            Name = str1,
            Endpoint = str2,
            Period = timeSpan,
            Limit = num,
            ReadOnly = readOnly,
            Module = str3,
            SourceModule = str4,
            SourceModuleBase = str5,
            Command = str6
        };
    }

    /// <summary>
    /// Protobuf string fields reject null, so every optional document string is replaced with ""
    /// before assignment; Authentication is copied as is.
    /// </summary>
    private static ManagementApiDocumentationSettings ApiDocumentationSettings(EndpointDocumentation document)
    {
        ManagementApiDocumentationSettings apiDocumentationSettings = new ManagementApiDocumentationSettings();
        apiDocumentationSettings.Url = document.Url ?? "";
        apiDocumentationSettings.Authentication = document.Authentication;
        apiDocumentationSettings.Definition = document.Definition ?? "";
        apiDocumentationSettings.Version = document.Version ?? "";
        apiDocumentationSettings.ContactName = document.ContactName ?? "";
        apiDocumentationSettings.ContactEmail = document.ContactEmail ?? "";
        apiDocumentationSettings.ContactUrl = document.ContactUrl ?? "";
        apiDocumentationSettings.LicenseName = document.LicenseName ?? "";
        apiDocumentationSettings.LicenseUrl = document.LicenseUrl ?? "";
        apiDocumentationSettings.TermsOfServiceUrl = document.TermsOfServiceUrl ?? "";
        // Roles comes from a null-safe list with blank or whitespace-only names dropped, so a null
        // Role list yields an empty Roles field.
        RepeatedField<string> repeatedField = apiDocumentationSettings.Roles;
        IList<string> source = document.Role ?? new List<string>();
        Func<string, bool> predicate = role => !string.IsNullOrWhiteSpace(role);
        IEnumerable<string> collection = source.Where<string>(predicate);
        repeatedField.Add(collection);
        return apiDocumentationSettings;
    }

    /// <summary>
    /// The caller identity is fetched before either branch so the change is attributed to the
    /// current user.
    /// </summary>
    private async Task DeleteRateLimitAsync(PowerShellUniversal.RateLimitRule item, CancellationToken cancellationToken)
    {
        if (this.persistence.IsDatabase<PowerShellUniversal.RateLimitRule>())
        {
            // On the database path the change service receives the rule as the original with a
            // null replacement, and the callback does the actual delete.
            UniversalAutomation.IUniversalConfigurationService lief = this.universalConfiguration;
            PowerShellUniversal.RateLimitRule original = item;
            Identity identity = await this.identities.GetIdentityAsync();
            await lief.ExecuteChangeAsync(original, null, identity, async token =>
            {
                // Stops before the delete if the change was cancelled.
                token.ThrowIfCancellationRequested();
                await this.database.DeleteAsync(item);
                this.rateLimitOptions.Refresh();
            }, cancellationToken);
        }
        else
        {
            // On the configuration path the rule is removed through the configuration service,
            // which also syncs the change.
            UniversalAutomation.IUniversalConfigurationService lief = this.universalConfiguration;
            PowerShellUniversal.RateLimitRule removeRule = item;
            Identity identity = await this.identities.GetIdentityAsync();
            await lief.RemoveAndSyncAsync<PowerShellUniversal.RateLimitRule>(removeRule, identity);
        }
    }

    /// <summary>
    /// Checks run in order: permission to create app tokens, then whether app tokens are editable,
    /// and only then the write-gated body, so a read-only setup fails before any database work.
    /// </summary>
    public override async Task<GrantAdminAppTokenResponse> GrantAppToken(GrantAdminAppTokenRequest request, ServerCallContext context)
    {
        await this.RequireAsync(ManagementKind.AppTokens, "create", context);
        bool flag = await this.CanEditAsync(ManagementKind.AppTokens);
        if (!flag)
            throw AdminManagementGrpcService.ReadOnly();
        GrantAdminAppTokenResponse adminAppTokenResponse = await this.writeGate.RunAsync<GrantAdminAppTokenResponse>(async () =>
    {
        // LINQ First throws if the settings table has no row.
        Settings settings = this.database.GetTable<Settings>().Get().First<Settings>();
        // A stored maximum of 0 means a cap of 5300 days; with a stored value of 30,
        // ExpirationDays 31 is rejected and 30 is accepted.
        int maximumAppTokenDays = settings.MaximumTokenLifetime == 0 ? 5300 : settings.MaximumTokenLifetime;
        // Rejects a blank identity, the name "System" in any casing, an expiry outside 1 to the
        // cap, or an empty role list.
        if (string.IsNullOrWhiteSpace(request.Identity) || string.Equals(request.Identity, "System", StringComparison.OrdinalIgnoreCase) || request.ExpirationDays < 1 || request.ExpirationDays > maximumAppTokenDays || request.Roles.Count == 0)
            throw AdminGrpc.Invalid("RequiredFields");
        // Ordinal set so duplicate role names collapse. A requested role that does not exist fails
        // the call, but a missing child role is skipped; child roles are expanded one level only.
        HashSet<string> roleNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (string name in (IEnumerable<string>) request.Roles)
        {
            Role role;
            if ((role = this.database.GetTable<Role>().GetByName(name)) == null)
                throw AdminGrpc.Invalid("RequiredFields");
            roleNames.Add(role.Name);
            foreach (string childRoleName in (IEnumerable<string>) (role.ChildRoles ?? new List<string>()))
            {
                Role byName;
                if ((byName = this.database.GetTable<Role>().GetByName(childRoleName)) != null)
                    roleNames.Add(byName.Name);
            }
        }
        // An unknown identity name is allowed only when SystemIdentity is requested; an existing
        // identity must have a System flag equal to the request's.
        Identity identity1 = this.database.GetTable<Identity>().GetByName(request.Identity);
        if ((identity1 == null && !request.SystemIdentity || identity1 != null && identity1.System != request.SystemIdentity))
            throw AdminGrpc.Invalid("RequiredFields");
        Identity identity = await this.identities.GetIdentityAsync();
        // CanGrant gets the caller's principal and identity, the target (or a placeholder with the
        // requested name and system flag when none exists yet), the expanded role set and the
        // roles of the current integrated request.
        if (!AppTokenSecurity.CanGrant(context.GetHttpContext().User, identity, identity1 ?? new Identity()
        {
            Name = request.Identity,
            System = request.SystemIdentity
        }, roleNames, this.integratedRequestContextAccessor.Current?.Roles))
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        // Reaching here with no identity means SystemIdentity was true, so the new row is inserted
        // as a system identity and a NewUserLogin event is raised for it.
        if (identity1 == null)
        {
            identity1 = await this.database.GetTable<Identity>().InsertAsync(new Identity()
            {
                Name = request.Identity,
                System = true
            });
            this.jobService.TriggerEvent(EventType.NewUserLogin, identity1, "User", false);
        }
        // Last cancellation point before the token is generated and stored.
        context.CancellationToken.ThrowIfCancellationRequested();
        // Expiry is counted from the current UTC time, for example 30 days ahead for
        // ExpirationDays 30.
        AppToken generated = this.jwtGenerator.Generate(identity1, roleNames.ToArray<string>(), DateTime.UtcNow.AddDays(request.ExpirationDays));
        generated.Identity = identity1;
        generated.Description = request.Description;
        AppToken appToken = generated;
        // CreatedBy is set to the caller's identity fetched through the identity service.
        appToken.CreatedBy = await this.identities.GetIdentityAsync();
        generated = appToken;
        // A blank generated token is reported as Internal, not as invalid input.
        if (string.IsNullOrWhiteSpace(generated.Token))
            throw new RpcException(new Status(StatusCode.Internal, "RequiredFields"));
        // The raw token string is kept for the response before the token is handed to the app
        // token service.
        string response = generated.Token;
        if (this.appTokens.Add(generated) == null)
            throw AdminGrpc.Invalid("RequiredFields");
        // EnhancedSecurity echoes the setting read at the start of this call.
        return new GrantAdminAppTokenResponse()
        {
            Token = response,
            EnhancedSecurity = settings.EnhancedAppTokenSecurity
        };
    }, context.CancellationToken);
        return adminAppTokenResponse;
    }

    /// <summary>
    /// Passes search text, page size and index to AppTokenPage for the table query. The copy
    /// predicate is built once and reused for every item; a null Items list yields an empty page,
    /// and cancellation is checked before each item is mapped.
    /// </summary>
    private async Task<ManagementPage> ListAppTokensAsync(ManagementQuery request, ServerCallContext context, AdminManagementGrpcService.ManagementCapabilities capabilities)
    {
        int pageIndex = request.PageIndex;
        CancellationToken cancellationToken = context.CancellationToken;
        QueryResult<AppToken> page = await this.database.GetTable<AppToken>().QueryResultAsync(query => Task.FromResult(AppTokenPage(query, request.Search, request.PageSize, pageIndex)));
        ManagementPage result = new ManagementPage()
        {
            TotalCount = page.TotalCount,
            PageIndex = pageIndex
        };
        Func<AppToken, bool> getCopyAuthorization1;
        getCopyAuthorization1 = await this.GetAppTokenCopyAuthorizationAsync(context);
        Func<AppToken, bool> getCopyAuthorization = getCopyAuthorization1;
        foreach (AppToken appToken in page.Items ?? Array.Empty<AppToken>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            RepeatedField<ManagementItem> items2 = result.Items;
            ManagementItem item = await this.MapAsync(appToken, ManagementKind.AppTokens, context, capabilities, getCopyAuthorization, null);
            items2.Add(item);
        }
        return result;
    }

    /// <summary>
    /// Builds the full copy predicate and applies it to a single token.
    /// </summary>
    private async Task<bool> CanCopyAppTokenAsync(AppToken token, ServerCallContext context)
    {
        return (await this.GetAppTokenCopyAuthorizationAsync(context))(token);
    }

    /// <summary>
    /// Three tiers decide whether a token may be copied. With enhanced app token security on, no
    /// token may be copied. An Administrator may copy any token that is not revoked and still has
    /// its token text. Anyone else must own the token and hold every role listed on it.
    /// </summary>
    private async Task<Func<AppToken, bool>> GetAppTokenCopyAuthorizationAsync(ServerCallContext context)
    {
        if (this.database.GetTable<Settings>().Get().First<Settings>().EnhancedAppTokenSecurity)
            return _ => false;
        ClaimsPrincipal user = context.GetHttpContext().User;
        if (user.IsInRole("Administrator"))
            return token => !token.Revoked && token.Token != null;
        // The caller identity is captured once so the returned predicate does not fetch it per
        // token.
        Identity identity = await this.identities.GetIdentityAsync();
        Identity caller = identity;
        return token =>
        {
            if (token.Revoked || token.Token == null || caller == null)
                return false;
            // A token with no identity has a null id, which never equals the caller's id, so it is
            // refused.
            long? id = token.Identity?.Id;
            if (id != caller.Id)
                return false;
            // Role names are comma-separated, trimmed and empty entries dropped, so "Operator,
            // Reader" requires both Operator and Reader; a token with no Role has an empty list,
            // and All returns true for it.
            string[] collection = token.Role?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? Array.Empty<string>();
            Func<string, bool> predicate = new Func<string, bool>(user.IsInRole);
            return Enumerable.All<string>(collection, predicate);
        };
    }

    /// <summary>
    /// Stores each injected dependency in its field; the license parameter goes into lfo.
    /// </summary>
    public AdminManagementGrpcService(PowerShellUniversal.IDatabase database, PowerShellUniversal.Platform.IModelService<PowerShellUniversal.ExecutionEnvironment> environments, PowerShellUniversal.Platform.IModelService<Tag> tags, PowerShellUniversal.Platform.IModelService<PowerShellUniversal.Trigger> triggers, PowerShellUniversal.Platform.IModelService<PowerShellUniversal.Role> roles, PowerShellUniversal.Platform.IModelService<PowerShellUniversal.Script> scripts, UniversalAutomation.IIdentityService identities, PowerShellUniversal.IIntegratedRequestContextAccessor integratedRequestContextAccessor, IEnvironmentService environmentService, UniversalAutomation.IPowerShellResolver resolver, PowerShellUniversal.IMultiPwshService multiPwsh, UniversalAutomation.ISecretManagerService secrets, PowerShellUniversal.Services.IPermissionHandler permissions, PowerShellUniversal.IConfigurationService configuration, PowerShellUniversal.IFileService fileService, UniversalAutomation.IGitSyncService gitSync, PowerShellUniversal.IGitSettingsService gitSettings, PowerShellUniversal.INodeNameService nodeName, UniversalAutomation.Common.Interfaces.ILicenseService license, PowerShellUniversal.IPublicClient publicClient, UniversalAutomation.IJobProcessManager processes, AdminJobGrpcService scriptRuns, PowerShellUniversal.IUserSettingsService userSettings, PowerShellUniversal.ILogViewerService logViewer, UniversalAutomation.Common.Interfaces.IAppTokenService appTokens, UniversalAutomation.Common.Interfaces.IJwtGenerator jwtGenerator, UniversalAutomation.IJobService jobService, PowerShellUniversal.Platform.IModelService<PowerShellUniversal.ComputerGroup> computerGroups, PowerShellUniversal.Platform.IModelService<PowerShellUniversal.PublishedFolder> publishedFolders, PowerShellUniversal.IComputerService computers, PowerShellUniversal.Platform.ICacheService cache, PowerShellUniversal.IIntegratedAuthCache authCache, IPublishedFolderService folderFiles, PowerShellUniversal.IFeaturesService features, PowerShellUniversal.Platform.IModelService<PowerShellUniversal.Vault> vaults, UniversalAutomation.IUniversalConfigurationService universalConfiguration, PowerShellUniversal.Platform.IModelService<PowerShellUniversal.EndpointDocumentation> apiDocumentation, PowerShellUniversal.Platform.IModelService<PowerShellUniversal.PortalPage> portalPages, PowerShellUniversal.Platform.IModelService<PowerShellUniversal.PortalComponent> portalWidgets, PowerShellUniversal.IPortalResourceService portalResources, PowerShellUniversal.IUrlValidator urlValidator, PowerShellUniversal.Interfaces.IConfigurationPersistencePolicy persistence, AspNetCoreRateLimit.IRateLimitOptions rateLimitOptions, PowerShellUniversal.IFolderService folderService, AdminManagementWriteGate writeGate)
    {
        this.database = database;
        this.environments = environments;
        this.tags = tags;
        this.triggers = triggers;
        this.roles = roles;
        this.scripts = scripts;
        this.identities = identities;
        this.integratedRequestContextAccessor = integratedRequestContextAccessor;
        this.environmentService = environmentService;
        this.resolver = resolver;
        this.multiPwsh = multiPwsh;
        this.secrets = secrets;
        this.permissions = permissions;
        this.configuration = configuration;
        this.fileService = fileService;
        this.gitSync = gitSync;
        this.gitSettings = gitSettings;
        this.nodeName = nodeName;
        this.lfo = license;
        this.publicClient = publicClient;
        this.processes = processes;
        this.scriptRuns = scriptRuns;
        this.userSettings = userSettings;
        this.logViewer = logViewer;
        this.appTokens = appTokens;
        this.jwtGenerator = jwtGenerator;
        this.jobService = jobService;
        this.computerGroups = computerGroups;
        this.publishedFolders = publishedFolders;
        this.computers = computers;
        this.cache = cache;
        this.authCache = authCache;
        this.folderFiles = folderFiles;
        this.features = features;
        this.vaults = vaults;
        this.universalConfiguration = universalConfiguration;
        this.apiDocumentation = apiDocumentation;
        this.portalPages = portalPages;
        this.portalWidgets = portalWidgets;
        this.portalResources = portalResources;
        this.urlValidator = urlValidator;
        this.persistence = persistence;
        this.rateLimitOptions = rateLimitOptions;
        this.folderService = folderService;
        this.writeGate = writeGate;
    }
}
