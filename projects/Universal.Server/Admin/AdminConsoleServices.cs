using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Grpc.AspNetCore.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using Universal.Server.Middleware;
using Universal.Server.Services.Admin;
using Universal.Server.Services.ModuleManagement;
using Universal.Server.Services.Notebooks;
using UniversalAutomation.Common.Interfaces;

namespace Universal.Server;

/// <summary>
/// The admin console: its gRPC services (the admin protocol, also over gRPC-Web for the browser
/// console), the state they share, the browser console's files and the console selection.
/// </summary>
internal static class AdminConsoleServices
{
    /// <summary>
    /// The gRPC services with their size limits and the permission interceptor, and what the admin
    /// services are constructed with that no [Service] registers.
    /// </summary>
    internal static IServiceCollection AddAdminConsoleServices(this IServiceCollection services)
    {
        AdminGrpcServiceRegistry.AddServiceOptions(services.AddGrpc());
        services.AddLocalization();
        services.AddSingleton(TimeProvider.System);
        // The audit context (who acts, from where) the admin services open around their writes.
        services.AddSingleton<IAuditContextAccessor, AuditContextAccessor>();
        services.AddSingleton<AdminOperationRegistry>();
        services.AddSingleton<AdminPortalTableCache>();
        services.AddSingleton<AdminTerminalGates>();
        services.AddSingleton<AdminManagementWriteGate>();
        services.AddSingleton<PortalPageSessionManager>();
        // Who made a change (the git, settings, logging and authentication services' audit scopes).
        services.AddSingleton<PowerShellUniversal.IAuditContextAccessor, PowerShellUniversal.AuditContextAccessor>();
        services.AddHostedService<PortalSessionHosting>();
        // The job service is also a helper of the automation, portal and management services.
        services.AddScoped<AdminJobGrpcService>();
        services.AddScoped<NotebookAdministration>();
        services.AddScoped<ModuleAdministration>();
        services.AddSingleton(provider => new WasmAdminConsoleHost(
            provider.GetRequiredService<IConfiguration>(), provider.GetRequiredService<IWebHostEnvironment>()));
        // Branding and licence state as the settings service announces their changes.
        services.AddSingleton(provider => new CascadingValueSource<Branding>(
            provider.GetRequiredService<IDatabase>().Get<Branding>().FirstOrDefault() ?? new Branding(), isFixed: false));
        services.AddSingleton(provider => new CascadingValueSource<LicenseState>(
            provider.GetRequiredService<ILicenseService>().GetLicenseState(), isFixed: false));
        return services;
    }

    /// <summary>
    /// The browser console's files under /admin (pre-compressed copies preferred, fingerprinted
    /// framework files cached for good), before routing.
    /// </summary>
    internal static void UseAdminConsoleFiles(this WebApplication app)
    {
        if (app.Services.GetRequiredService<WasmAdminConsoleHost>().Files is not { } files)
        {
            return;
        }

        var contentTypes = new FileExtensionContentTypeProvider();
        app.UsePrecompressedFiles(files, "/admin");
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = files,
            RequestPath = "/admin",
            ContentTypeProvider = contentTypes,
            OnPrepareResponse = context =>
            {
                PrecompressedStaticFiles.PrepareResponse(context, contentTypes);
                context.Context.Response.Headers.CacheControl = WasmAdminConsoleCachePolicy.GetCacheControl(context.Context.Request.Path);
            }
        });
    }

    /// <summary>
    /// After routing and authorization: gRPC-Web for every gRPC service, the console selection,
    /// and the admin services, each requiring an authenticated caller.
    /// </summary>
    internal static void MapAdminConsole(this WebApplication app)
    {
        app.UseGrpcWeb(new GrpcWebOptions { DefaultEnabled = true });
        app.UseMiddleware<AdminConsoleSelectionMiddleware>();
        AdminGrpcServiceRegistry.MapServices(app);
    }
}

/// <summary>
/// Runs the portal page sessions' idle clean-up once the server can build them: they call pages
/// through the API address service, which the REST API part provides.
/// </summary>
internal sealed class PortalSessionHosting(IServiceProvider provider) : Microsoft.Extensions.Hosting.IHostedService
{
    private Microsoft.Extensions.Hosting.IHostedService sessions;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (provider.GetService<IApiUrlService>() is null)
        {
            return Task.CompletedTask;
        }

        sessions = provider.GetRequiredService<PortalPageSessionManager>();
        return sessions.StartAsync(cancellationToken);
    }

    public Task StopAsync(CancellationToken cancellationToken) => sessions?.StopAsync(cancellationToken) ?? Task.CompletedTask;
}
