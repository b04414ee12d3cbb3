using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PowerShellUniversal;
using UniversalAutomation.Services;
using UniversalDashboard;
using UniversalDashboard.Interfaces;

namespace Universal.Server.Apps;

/// <summary>
/// Apps: the apps' configuration file and the admin console's notification hub. The app
/// manager, model services and asset manager are [Service] classes; the running apps are routed
/// through the endpoint data source.
/// </summary>
public static class AppServices
{
    public const string NotificationHubPath = "/notificationhub";

    public static IServiceCollection AddAppServices(this IServiceCollection services)
    {
        services.AddTransient<IConfigurationScript, DashboardsConfigurationScript>();
        services.AddHostedService<DashboardAutoStart>();
        return services;
    }

    /// <summary>
    /// The notification hub, to which NotificationService pushes notifications and started jobs.
    /// </summary>
    public static WebApplication MapApps(this WebApplication app)
    {
        app.MapHub<NotificationHub>(NotificationHubPath);
        return app;
    }
}

/// <summary>
/// Starts the stored apps once the configuration has been read (startup Ready), in the
/// background so the server does not wait for them; stops them with the server.
/// </summary>
public class DashboardAutoStart : BackgroundService
{
    private readonly IDashboardManager _manager;
    private readonly IStartupStateService _startup;

    public DashboardAutoStart(IDashboardManager manager, IStartupStateService startup)
    {
        _manager = manager;
        _startup = startup;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (_startup.Current.Status != StartupStateStatus.Ready)
            await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);

        await _manager.Start();
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);
        await _manager.StopAsync();
    }
}
