using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using UniversalAutomation;
using UniversalDashboard.Interfaces;
using Universal.Server.Apps;
using static Universal.Server.Services.Admin.AdminResourceAccess;
using Dashboard = PowerShellUniversal.Dashboard;
using ExecutionEnvironment = PowerShellUniversal.ExecutionEnvironment;
using Variable = PowerShellUniversal.Variable;
using Role = PowerShellUniversal.Role;
using ComputerGroup = PowerShellUniversal.ComputerGroup;
using Tag = PowerShellUniversal.Tag;

namespace Universal.Server.Services.Admin;

/// <summary>
/// AppAdministrationService over the app (dashboard) model service: list, read, create, update and
/// delete apps and the options of the app form. Apps are "apps/&lt;access&gt;" resources. An app's
/// status, start/stop/restart, log and sessions (with the process each endpoint runs in) come from
/// this node's app manager; its pages, files and script checks are in AdminAppGrpcService.Pages.cs.
/// Ending sessions, debugging and publishing are not served and answer Unimplemented.
/// </summary>
internal sealed partial class AdminAppGrpcService(
    IModelService<Dashboard> apps,
    IDatabase database,
    IPermissionHandler permissions,
    IConfigurationService configuration,
    IGitSyncService gitSync,
    IGitSettingsService gitSettings,
    INodeNameService nodeName,
    IDashboardManager manager,
    IModelService<DashboardPage> pages,
    IPowerShellSerializer<DashboardPage> pageSerializer,
    IPathService paths,
    IFileService files) : AppAdministrationService.AppAdministrationServiceBase
{
    private const string Resource = "apps";
    private readonly AdminResourceAccess access = new(database, permissions, configuration, gitSync, gitSettings, nodeName);

    public override async Task<AppOptions> GetAppOptions(GetAppRequest request, ServerCallContext context)
    {
        await access.RequireAsync(context, Resource, "read");
        var result = new AppOptions
        {
            CanCreate = await access.AuthorizedAsync(context, Resource, "create"),
            CanEditConsole = await access.CanEditAsync(),
            GitEnabled = gitSync.IsEnabled,
            PageSize = 20,
        };
        result.Environments.Add(database.Get<ExecutionEnvironment>().Where(item => !item.Disabled).Select(item => item.Name).OfType<string>());
        result.Credentials.Add(database.Get<Variable>().Where(item => item.Type == "PSCredential").Select(item => item.Name).OfType<string>());
        result.Roles.Add(database.Get<Role>().Select(item => item.Name).OfType<string>());
        result.Tags.Add(database.Get<Tag>().Select(item => item.Name).OfType<string>());
        result.ComputerGroups.Add(database.Get<ComputerGroup>().Select(item => item.Name).OfType<string>());
        result.TagStyles.Add(AdminGrpc.TagStyles(database.Get<Tag>()));
        return result;
    }

    public override async Task<ListAppsResponse> ListApps(ListAppsRequest request, ServerCallContext context)
    {
        await access.RequireAsync(context, Resource, "read");
        var (items, page) = Paged((await apps.GetAll()).Where(app => !app.Hidden), app => app.Name, app => app.Description, request.Page, 0, 0, "", false);
        var response = new ListAppsResponse { Page = page };
        response.Apps.Add(items.Select(app => Map(WithState(app), false)));
        return response;
    }

    public override async Task<App> GetApp(GetAppRequest request, ServerCallContext context)
    {
        await access.RequireAsync(context, Resource, "read");
        return Map(WithState(await FindAsync(request.Id)), request.IncludeContent);
    }

    /// <summary>
    /// Starts, stops or restarts the app on this node and answers its state after the action.
    /// </summary>
    public override async Task<App> InvokeApp(AppActionRequest request, ServerCallContext context)
    {
        await access.RequireAsync(context, Resource, "execute");
        var app = await FindAsync(request.AppId);
        switch (request.Action?.ToLowerInvariant())
        {
            case "start": await manager.Start(app); break;
            case "stop": await manager.StopAsync(app); break;
            case "restart": await manager.Restart(app); break;
            default: throw AdminGrpc.Invalid("App.ActionInvalid");
        }
        return Map(WithState(app), false);
    }

    /// <summary>
    /// The running app's log (its host's startup log, errors and log lines), oldest first, a page
    /// of lines at a time; an app that is not running has no log.
    /// </summary>
    public override async Task<EndpointLogPage> ReadAppLog(ReadEndpointLogRequest request, ServerCallContext context)
    {
        await access.RequireAsync(context, Resource, "read");
        var app = await FindAsync(request.EndpointId);
        var lines = (manager.GetDashboardProxy(app.Id) as DashboardProcess)?.Logs.ToArray() ?? [];
        var (skip, take) = AdminGrpc.Page(request.Page);
        return new EndpointLogPage
        {
            Text = string.Join(Environment.NewLine, lines.Skip(skip).Take(take)),
            Page = new PageInfo { TotalCount = lines.Length, TotalCountIsExact = true, ContinuationToken = lines.Length > skip + take ? (skip + take).ToString() : "" }
        };
    }

    /// <summary>
    /// The sessions of the running app as its host reports them, each endpoint with the process
    /// and runspace it runs in.
    /// </summary>
    public override async Task<ListAppSessionsResponse> ListAppSessions(ListAppSessionsRequest request, ServerCallContext context)
    {
        await access.RequireAsync(context, Resource, "read");
        var app = await FindAsync(request.AppId);
        var response = new ListAppSessionsResponse { Page = new PageInfo() };
        if (manager.GetDashboardProxy(app.Id) is not { IsAvailable: true } proxy)
            return response;

        var appRef = new ResourceRef { Id = app.Id.ToString(), Name = app.Name ?? "" };
        foreach (var session in (await proxy.GetDiagnostics()).Sessions)
        {
            var item = new AppSession
            {
                Id = session.Id ?? "",
                App = appRef,
                Identity = session.UserName ?? "",
                LastActivityAt = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(DateTime.SpecifyKind(session.LastTouched, DateTimeKind.Utc))
            };
            item.Endpoints.Add(session.Endpoints.Select(endpoint => new AppSessionEndpoint { Id = endpoint.Id ?? "", AverageExecutionTime = endpoint.AverageExecutionTime, ProcessId = endpoint.ProcessId, RunspaceId = endpoint.RunspaceId }));
            response.Sessions.Add(item);
        }
        response.Page.TotalCount = response.Sessions.Count;
        response.Page.TotalCountIsExact = true;
        return response;
    }

    /// <summary>
    /// The stored app with this node's running state (status, process).
    /// </summary>
    private Dashboard WithState(Dashboard app)
    {
        var state = manager.GetDashboard(app.Id);
        if (state != null)
        {
            app.Status = state.Status;
            app.ProcessId = state.ProcessId;
        }
        return app;
    }

    public override async Task<App> SaveApp(SaveAppRequest request, ServerCallContext context)
    {
        var input = request.App ?? throw AdminGrpc.Invalid();
        var existing = OptionalId(input.Resource?.Id) is long id ? await FindAsync(id.ToString()) : null;
        await access.RequireAsync(context, Resource, existing is null ? "create" : "update");
        await access.RequireEditableAsync(existing?.ReadOnly == true);
        CheckRevision(existing, request.ExpectedRevision);

        var app = existing ?? new Dashboard();
        bool Changed(string path) => Changes(existing, request.UpdateMask, path);
        if (Changed("resource.name")) app.Name = string.IsNullOrWhiteSpace(input.Resource?.Name) ? throw AdminGrpc.Invalid() : input.Resource.Name.Trim();
        if (Changed("description")) app.Description = input.Description;
        if (Changed("content")) app.Content = input.Content;
        if (Changed("base_url"))
        {
            app.BaseUrl = string.IsNullOrWhiteSpace(input.BaseUrl) ? "/" + app.Name : input.BaseUrl.Trim();
            if (!app.BaseUrl.StartsWith('/')) throw AdminGrpc.Invalid("App.BaseUrlInvalid");
        }
        if (Changed("environment")) app.Environment = string.IsNullOrWhiteSpace(input.Environment) ? null : input.Environment;
        if (Changed("roles")) app.Role = input.Roles.ToList();
        if (Changed("authenticated")) app.Authenticated = input.Authenticated;
        if (Changed("credential")) app.Credential = string.IsNullOrWhiteSpace(input.Credential) ? null : input.Credential;
        if (Changed("tags")) app.Tag = input.Tags.ToList();
        if (Changed("available_in_branches")) app.AvailableInBranch = input.AvailableInBranches.ToList();
        if (Changed("computer_groups")) app.ComputerGroup = input.ComputerGroups.ToList();
        if (Changed("critical")) app.Critical = input.Critical;
        if (Changed("disable_error_toast")) app.DisableErrorToast = input.DisableErrorToast;
        if (Changed("disable_interactive_host")) app.DisableInteractiveHost = input.DisableInteractiveHost;
        if (Changed("favicon")) app.FavIcon = string.IsNullOrWhiteSpace(input.Favicon) ? null : input.Favicon;
        if (Changed("module")) app.Module = string.IsNullOrWhiteSpace(input.Module) ? null : input.Module;
        if (Changed("command")) app.Command = string.IsNullOrWhiteSpace(input.Command) ? null : input.Command;

        // Names and base URLs are unique, whatever their case.
        if ((await apps.GetAll()).Any(other => other.Id != app.Id
            && (string.Equals(other.Name, app.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(other.BaseUrl, app.BaseUrl, StringComparison.OrdinalIgnoreCase))))
        {
            throw new RpcException(new Status(StatusCode.AlreadyExists, "App.Exists"));
        }

        var saved = existing is null ? await apps.CreateAsync(app) : await apps.UpdateAsync(app);
        return Map(saved, true);
    }

    public override async Task<DeleteResourceResponse> DeleteApp(DeleteResourceRequest request, ServerCallContext context)
    {
        await access.RequireAsync(context, Resource, "delete");
        var app = await FindAsync(request.Id);
        await access.RequireEditableAsync(app.ReadOnly);
        CheckRevision(app, request.ExpectedRevision);
        await apps.DeleteAsync(app);
        return new DeleteResourceResponse { Deleted = true };
    }

    private async Task<Dashboard> FindAsync(string id) =>
        await apps.Get(new LongRequest(AdminGrpc.ParseId(id))) ?? throw AdminGrpc.NotFound("App");

    private static App Map(Dashboard app, bool includeContent)
    {
        var revision = Revision(app);
        var result = new App
        {
            Resource = new ResourceRef { Id = app.Id.ToString(), Name = app.Name ?? "", Revision = revision },
            Description = app.Description ?? "",
            Content = includeContent ? app.Content ?? "" : "",
            ModuleContent = includeContent ? app.ModuleContent ?? "" : "",
            BaseUrl = app.BaseUrl ?? "",
            Environment = app.Environment ?? "",
            Authenticated = app.Authenticated,
            Published = app.Deployed,
            Version = new ResourceVersion { Revision = revision },
            Status = app.Status.ToString(),
            HostName = app.HostName ?? "",
            Module = app.Module ?? "",
            Command = app.Command ?? "",
            Credential = app.Credential ?? "",
            Critical = app.Critical,
            DisableErrorToast = app.DisableErrorToast,
            DisableInteractiveHost = app.DisableInteractiveHost,
            Favicon = app.FavIcon ?? "",
        };
        result.Roles.Add(app.Role ?? []);
        result.Tags.Add(app.Tag ?? []);
        result.AvailableInBranches.Add(app.AvailableInBranch ?? []);
        result.ComputerGroups.Add(app.ComputerGroup ?? []);
        return result;
    }
}
