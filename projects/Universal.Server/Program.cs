using System;
using System.IO;
using Hangfire;
using Elsa.Persistence.EFCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Diagnostics;
using PowerShellUniversal.Automation;
using PowerShellUniversal.Automation.Middleware;
using PowerShellUniversal.Authentication;
using PowerShellUniversal.Desktop.Server;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Git;
using PowerShellUniversal.Secrets;
using PowerShellUniversal.Services;
using Serilog;
using StackExchange.Profiling;
using PowerShellUniversal.Workflows;
using PowerShellUniversal.Intelligence.Tools;
using Universal.Server.Configuration;
using ProtoBuf.Grpc.Configuration;
using ProtoBuf.Grpc.Server;
using UniversalAutomation;
using UniversalAutomation.Common;
using UniversalAutomation.Services;

namespace Universal.Server;

/// <summary>
/// The server's start: reads appsettings.json and the command line (e.g. --urls), loads the
/// plugins named in "Plugins", takes the database from the database plugin and runs the web host.
/// </summary>
public class Program
{
    public static int Main(string[] args)
    {
        var app = CreateApplication(args);
        // psu db switch-to-repository starts the server with --switch-to-repository=true.
        if (ConfigurationServices.IsRepositorySwitch(app.Configuration))
        {
            return ConfigurationServices.SwitchToRepository(app.Services, app.Configuration);
        }

        app.Run();
        return 0;
    }

    public static WebApplication CreateApplication(string[] args)
    {
        // appsettings.json ships beside the binaries, so the server finds it from any working
        // directory. Relative data paths in it resolve against the working directory.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var configuration = builder.Configuration;
        // Run-time log levels (Logging:LogLevel:Default/Microsoft), over the settings files.
        ((IConfigurationBuilder)configuration).Add(new PS1ConfigurationSource());

        // --appsettings <file> (passed by psu) adds a settings file; the command line still wins.
        if (configuration["appsettings"] is { Length: > 0 } settingsFile)
        {
            configuration.AddJsonFile(Path.GetFullPath(settingsFile), optional: false).AddCommandLine(args);
        }

        // Plugins are loaded before the service provider exists, so they log through a factory of
        // their own.
        var loggerFactory = LoggerFactory.Create(logging => logging.AddConfiguration(configuration.GetSection("Logging")).AddConsole());
        var pluginService = new PluginService(configuration, loggerFactory.CreateLogger<PluginService>());
        pluginService.LoadPlugins();
        // The desktop features are the server's own plug-in: hot keys, protocol handlers, system events.
        pluginService.RegisterPlugin(new DesktopPlugin());

        builder.Services.AddSingleton<PowerShellUniversal.Extensibility.IPluginService>(pluginService);
        builder.Services.AddSingleton<ISystemPluginService>(pluginService);

        // Creating the repository folder also creates the data folder the database file lives in.
        var repositoryPath = configuration["Data:RepositoryPath"];
        if (!string.IsNullOrEmpty(repositoryPath))
        {
            Directory.CreateDirectory(Environment.ExpandEnvironmentVariables(repositoryPath));
        }

        pluginService.InitializeDatabase(configuration);
        pluginService.AddDatabase(builder.Services);
        builder.Services.AddTransient<IEFContextFactory, EFContextFactory>();

        foreach (var feature in pluginService.GetFeatures<IWebServerFeature>())
        {
            feature.ConfigureServices(builder.Services, configuration);
        }

        foreach (var feature in pluginService.GetFeatures<IServiceProviderFeature>())
        {
            feature.AddServices(builder.Services, configuration);
        }

        // Logging: every ILogger<T> and Serilog's static Log write to the delegate sink, into which
        // LogConfigService swaps the logger it builds (system log file, console, logging targets).
        Log.Logger = DelegateLogEventSink.Instance;
        builder.Services.AddSerilog(DelegateLogEventSink.Instance);
        // Diagnostics: audit log, log export, log viewer; Application Insights when configured.
        builder.Services.AddDiagnosticServices(configuration);
        // Profiling: MiniProfiler.Current in the request pipeline (results under /profiler).
        builder.Services.AddMiniProfiler();
        // Health monitoring: records each minute's activity while the server runs.
        builder.Services.AddHostedService(services => services.GetRequiredService<Universal.Server.Services.HealthMonitoringService>());

        // Automation: Hangfire (its storage from the database plugin), the execution services and
        // the job chain; the Hangfire server works this node's queue and the default one; the
        // integrated gRPC host child processes call back on (IClient.InstancePort).
        builder.Services.AddAutomationServices(configuration, pluginService);
        // C# endpoints (the CSharpLang experimental feature): compiled and run by ApiService.
        builder.Services.AddSingleton<CSharpExecutionService>();
        // PTY terminals (PtyTerminalManager behind the admin terminal service).
        builder.Services.AddTerminalServices();
        builder.Services.AddHangfireServer(options => options.Queues = new[] { new NodeNameService(configuration).GetQueueName(), "default" });
        builder.Services.AddSingleton<IntegratedClient>();
        builder.Services.AddSingleton<IClient>(services => services.GetRequiredService<IntegratedClient>());
        builder.Services.AddHostedService(services => services.GetRequiredService<IntegratedClient>());

        // Workflows: the engine on the server's database (its own "workflows" schema and
        // migrations history), the designer, the palette's activities and the workflow job back end.
        var plugins = configuration.GetSection("Plugins").Get<string[]>() ?? [];
        var workflowDatabase = PowerShellUniversal.Database.FromPlugins(plugins);
        builder.Services.ConfigureElsa(workflowDatabase, configuration["Data:ConnectionString"], new ElsaDbContextOptions
        {
            MigrationsHistoryTableName = "__EFMigrationsHistory_Workflows",
            SchemaName = workflowDatabase.Type.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? null : "workflows"
        }, plugins, PowerShellUniversal.Workflows.ServiceExtensions.ShouldRunElsaMigrations(configuration));

        // AI: script-backed AI tools, the MCP server and its tool catalog (agents run as jobs).
        builder.Services.AddIntelligenceServices();

        // The [Service] classes of the server's parts, and the code-first gRPC services among them.
        ServiceRegistrar.RegisterAssembly(typeof(Program).Assembly);
        // Secrets: the secret manager over the vaults (Database, CredMan, Azure Key Vault,
        // SecretManagement) and Import-PSUSecret's gRPC service.
        builder.Services.AddSecretServices();
        builder.Services.AddServices();
        builder.Services.AddSingleton(BinderConfiguration.Create(binder: new UniversalServiceBinder()));
        // Each call is checked against the [Permission] of the method it reaches (ServiceRegistrar's
        // table): the model services are mapped by their generic interface, which carries none.
        builder.Services.AddCodeFirstGrpc(options => options.Interceptors.Add<Universal.Server.Middleware.AvaloniaGrpcResourcePermissionInterceptor>());
        // The admin console's gRPC services and what they share (Admin/AdminConsoleServices).
        builder.Services.AddAdminConsoleServices();

        // The configuration repository: serializer, configuration scripts, the watcher that reads
        // .universal/*.ps1 at start and on change.
        builder.Services.AddConfigurationServices();
        // Apps: dashboards.ps1; the app manager runs each app in a host in --dashboard mode.
        Universal.Server.Apps.AppServices.AddAppServices(builder.Services);
        // PowerShell middleware kept in middleware.ps1.
        builder.Services.AddMiddlewareConfiguration();
        // REST APIs: the stored endpoints are registered once the configuration is read.
        builder.Services.AddHostedService(services => (Universal.Server.Services.ApiService)services.GetRequiredService<UniversalAutomation.IApiService>());
        // Plug-in resources kept in configuration files (the desktop's hotkeys.ps1, protocolHandlers.ps1, systemEvents.ps1).
        foreach (var resource in pluginService.GetFeatures<IResourceFeature>().Where(m => m.Type == PowerShellUniversal.Extensibility.ResourceType.Script))
        {
            builder.Services.AddTransient<IConfigurationScript>(resource.GetScript);
        }

        // Git sync of the repository folder: the settings service carries no [Service] (the CLI
        // registers it the same way); the sync service clones at start and syncs on its interval.
        builder.Services.AddTransient<IGitSettingsService, GitSettingsService>();
        builder.Services.AddHostedService(provider => (GitSyncService)provider.GetRequiredService<UniversalAutomation.IGitSyncService>());

        // The web plumbing the parts use: MVC controllers, SignalR hubs, caches and HTTP clients.
        // The server's own controllers also when another program hosts it (the tests).
        builder.Services.AddControllers().AddApplicationPart(typeof(Program).Assembly);
        // The classic console: Razor Pages (_Host) and server-side Blazor with AntDesign; its files and
        // those of the packages (_content/...) also when run from the build output.
        builder.Services.AddRazorPages();
        builder.Services.AddServerSideBlazor();
        builder.Services.AddAntDesign();
        builder.WebHost.UseStaticWebAssets();
        builder.Services.AddSignalR();
        builder.Services.AddMemoryCache();
        builder.Services.AddHttpClient();
        // REST APIs: the routes of the endpoints and published folders, the rate limits of ratelimits.ps1.
        builder.Services.AddSingleton<Universal.Server.Services.UniversalEndpointDataSource>();
        builder.Services.AddSingleton<PowerShellUniversal.Interfaces.IUniversalEndpointDataSource>(services => services.GetRequiredService<Universal.Server.Services.UniversalEndpointDataSource>());
        Universal.Server.Services.RateLimitOptions.AddServices(builder.Services);
        // API documentation: the management API's document and the Swagger UI's schema generator.
        builder.Services.AddSwaggerGen();

        // Sign-in and permissions: the sign-in methods as plug-in features, then the
        // schemes (cookie "Cookies", app-token bearer, PSU integrated, Basic...), identities, app
        // tokens and the permission policies.
        pluginService.RegisterPlugin(new AuthenticationPlugin());
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddAuthenticationServices(configuration, pluginService);

        // Configuration scripts whose services no part registers yet are left out, so the others are read.
        var startLogger = loggerFactory.CreateLogger<Program>();
        builder.Services.RemoveUnsatisfiedConfigurationScripts((script, missing) =>
            startLogger.LogWarning("{Script} is not read: nothing provides its {Service}.", script.Name, missing.Name));

        // Wraps every model service registered above in the middleware pipeline, so it comes last.
        builder.Services.AddModelServiceMiddleware();

        var app = builder.Build();
        app.Lifetime.ApplicationStopped.Register(loggerFactory.Dispose);

        pluginService.InitializePlugins(app.Services);

        // The logging pipeline, from the stored logging targets and the system log settings.
        app.Services.GetRequiredService<ILogConfigService>().Configure();
        // The stored rate limits apply from the start (ratelimits.ps1 refreshes them when it changes).
        app.Services.GetRequiredService<AspNetCoreRateLimit.IRateLimitOptions>().Refresh();
        // Get-PSUStats counts the uptime from the server's start.
        app.Services.GetRequiredService<IStatsService>().Initialize();
        // Health checks: rerun every hour on every node (each stores its current result per node).
        RecurringJob.AddOrUpdate<IHealthCheckService>("HealthChecks", m => m.RunChecksOnAllNodes(), Cron.Hourly());
        // Modules: once the server runs, each environment's host (--module) reports the modules it finds.
        app.Lifetime.ApplicationStarted.Register(() => Task.Run(async () => { using var scope = app.Services.CreateScope(); await scope.ServiceProvider.GetRequiredService<IModuleService>().DiscoverModules(); }));

        app.UseMiniProfiler();
        app.UseMiddleware<AspNetCoreRateLimit.IpRateLimitMiddleware>();
        // The browser admin console's files under /admin.
        app.UseAdminConsoleFiles();
        app.UseStaticFiles();
        app.UseRouting();
        // Between routing and the endpoints, so each endpoint's [Authorize]/[Permission] applies.
        app.UseAuthentication();
        app.UseAuthorization();
        // The Http middleware scripts run around each request (after sign-in, so they see the user).
        app.UsePowerShellMiddleware();
        // REST API endpoints whose URL is a regular expression (no route matches them).
        app.UseMiddleware<Universal.Server.Middleware.RegexApiMiddleware>();
        // API documentation: /endpoints.json, the documents of endpointDocumentation.ps1 and the Swagger UI listing them.
        app.UseMiddleware<Universal.Server.Middleware.EndpointDocumentationMiddleware>();
        app.UseSwagger();
        app.UseSwaggerUI(options => options.ConfigObject.Urls = new PowerShellUniversal.Api.SwaggerEndpointEnumerator());
        // gRPC-Web, the console selection and the admin gRPC services (authenticated callers only).
        app.MapAdminConsole();
        pluginService.Configure(app);
        ServiceProviderHangfireFilter.ScopeFactory = app.Services.GetRequiredService<IServiceScopeFactory>();
        app.UseAutomationServices();

        foreach (var feature in pluginService.GetFeatures<IEndpointRouterBuilderFeature>())
        {
            feature.Configure(app);
        }

        app.MapControllers();
        // The classic console's pages: the Blazor hub and the _Host page under /admin, /portal, /first-run and /login.
        app.MapClassicConsole();
        // The MCP server at /api/v1/mcp and /api/v1/mcp/{url}.
        app.MapIntelligence();
        app.MapHub<SystemLogHub>(SystemLogHub.Path);
        // The admin console's notification hub (Send-PSUNotification, started jobs).
        Universal.Server.Apps.AppServices.MapApps(app);
        ((Microsoft.AspNetCore.Routing.IEndpointRouteBuilder)app).DataSources.Add(app.Services.GetRequiredService<Universal.Server.Services.UniversalEndpointDataSource>());
        app.MapHub<Universal.Server.Hubs.EventHubService>(Universal.Server.Hubs.EventHubService.Path);
        app.MapHub<Universal.Server.Hubs.AuthenticatedEventHubService>(Universal.Server.Hubs.EventHubService.AuthenticatedPath);
        app.AddGrpcServices();

        return app;
    }
}
