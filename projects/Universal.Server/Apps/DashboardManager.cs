using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using UniversalDashboard.Interfaces;

namespace Universal.Server.Apps;

/// <summary>
/// The apps running on this server, each in its own host process (DashboardProcess), by app
/// id. Starting or stopping an app changes the routes of the endpoint data source, which serves
/// each running app at its base URL. The state (Status, ProcessId, StartTime) is this node's.
/// </summary>
[Service(typeof(IDashboardManager), ServiceLifetime.Singleton)]
public class DashboardManager : IDashboardManager
{
    private readonly IServiceProvider _services;
    private readonly ILogger<DashboardManager> _logger;
    private readonly ConcurrentDictionary<long, DashboardProcess> _processes = new();
    private readonly SemaphoreSlim _lock = new(1, 1);

    public DashboardManager(IServiceProvider services, ILogger<DashboardManager> logger)
    {
        _services = services;
        _logger = logger;
    }

    /// <summary>
    /// Starts every stored app that is not set to stay stopped.
    /// </summary>
    public async Task Start()
    {
        foreach (var dashboard in GetStoredDashboards().Where(m => !m.DisableAutoStart))
            await Start(dashboard);
    }

    public async Task StopAsync()
    {
        foreach (var process in _processes.Values.ToArray())
            await StopAsync(process.Dashboard);
    }

    public IDashboardProxy GetDashboardProxy(long id) => _processes.TryGetValue(id, out var process) ? process : null;

    public DashboardProcess GetProcess(long id) => _processes.TryGetValue(id, out var process) ? process : null;

    public IReadOnlyList<Dashboard> GetRunningDashboards() => _processes.Values.Select(m => WithState(m.Dashboard, m)).ToList();

    public async Task Start(Dashboard dashboard)
    {
        await _lock.WaitAsync();
        try
        {
            if (_processes.TryGetValue(dashboard.Id, out var running))
            {
                if (running.Status == DashboardStatus.Started || running.Status == DashboardStatus.Starting)
                    return;
                await running.Stop();
            }

            var process = new DashboardProcess(_services, dashboard);
            _processes[dashboard.Id] = process;
            await process.Start(dashboard);
            if (process.Status == DashboardStatus.Started)
                _logger.LogInformation("Started app {Name} at {BaseUrl} (process {ProcessId}).", dashboard.Name, dashboard.BaseUrl, process.ProcessId);
            else
                _logger.LogWarning("App {Name} failed to start: {Error}", dashboard.Name, process.StartupError);
        }
        finally
        {
            _lock.Release();
        }

        NotifyChange();
    }

    public async Task StopAsync(Dashboard dashboard)
    {
        if (_processes.TryRemove(dashboard.Id, out var process))
        {
            await process.Stop();
            _logger.LogInformation("Stopped app {Name}.", dashboard.Name);
            NotifyChange();
        }
    }

    public async Task Restart(Dashboard dashboard)
    {
        await StopAsync(dashboard);
        await Start(dashboard);
    }

    /// <summary>
    /// Restarts the running apps of an environment (an app without one runs in the default).
    /// </summary>
    public async Task Restart(ExecutionEnvironment environment)
    {
        var defaultEnvironment = GetDefaultEnvironment();
        foreach (var process in _processes.Values.ToArray().Where(m => (m.Dashboard.Environment ?? defaultEnvironment).Equals(environment.Name, StringComparison.OrdinalIgnoreCase)))
            await Restart(process.Dashboard);
    }

    /// <summary>
    /// The stored app with this node's state; a running app's state comes from its process.
    /// </summary>
    public Dashboard GetDashboard(long id)
    {
        using var scope = _services.CreateScope();
        var dashboard = scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<Dashboard>().FirstOrDefault(m => m.Id == id);
        if (dashboard == null && _processes.TryGetValue(id, out var running))
            dashboard = running.Dashboard;
        return dashboard == null ? null : WithState(dashboard, GetProcess(id));
    }

    /// <summary>
    /// A running app is run again from its new definition; a stopped app stays stopped.
    /// </summary>
    public async Task Refresh(Dashboard dashboard)
    {
        if (_processes.ContainsKey(dashboard.Id))
            await Restart(dashboard);
    }

    /// <summary>
    /// This server keeps no recycle schedules for apps, so there is nothing to reconcile.
    /// </summary>
    public Task ReconcileRecycleSchedule(string dashboardName, string environmentName) => Task.CompletedTask;

    [Obsolete("Kept so Hangfire can load jobs queued before recycle jobs were keyed by name.")]
    public void ReconcileRecycleSchedule(long dashboardId, long environmentId)
    {
    }

    public async Task Recycle(string dashboardName)
    {
        var process = _processes.Values.FirstOrDefault(m => m.Dashboard.Name.Equals(dashboardName, StringComparison.OrdinalIgnoreCase));
        if (process != null)
            await Restart(process.Dashboard);
    }

    public async Task ResetRunspacePools()
    {
        foreach (var process in _processes.Values.Where(m => m.IsAvailable).ToArray())
        {
            try
            {
                await process.ResetRunspacePool();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not reset the runspaces of app {Name}.", process.Dashboard.Name);
            }
        }
    }

    /// <summary>
    /// Themes are files of the app framework, which this server does not carry.
    /// </summary>
    public Task WriteTheme(Dashboard dashboard, Theme theme) => throw new NotSupportedException("App themes are not supported by this server.");

    public void StopOnNode(Dashboard dashboard) => StopAsync(dashboard).GetAwaiter().GetResult();

    public Task StopOnNodeAsync(Dashboard dashboard) => StopAsync(dashboard);

    public Task StartOnNode(Dashboard dashboard) => Start(dashboard);

    public async Task StopOnNodeByName(string dashboardName)
    {
        var dashboard = FindByName(dashboardName);
        if (dashboard != null)
            await StopAsync(dashboard);
    }

    public async Task StartOnNodeByName(string dashboardName)
    {
        var dashboard = FindByName(dashboardName) ?? throw new InvalidOperationException($"No app named '{dashboardName}'.");
        await Start(dashboard);
    }

    private Dashboard FindByName(string name) => GetStoredDashboards().FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
        ?? _processes.Values.Select(m => m.Dashboard).FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private List<Dashboard> GetStoredDashboards()
    {
        using var scope = _services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<Dashboard>().ToList();
    }

    private string GetDefaultEnvironment()
    {
        using var scope = _services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<Settings>().FirstOrDefault()?.DefaultEnvironment ?? ExecutionEnvironment.Integrated;
    }

    private static Dashboard WithState(Dashboard dashboard, DashboardProcess process)
    {
        dashboard.Status = process?.Status ?? DashboardStatus.Stopped;
        dashboard.ProcessId = process?.ProcessId ?? 0;
        dashboard.ProcessName = process == null ? null : "PowerShellUniversal.Host";
        return dashboard;
    }

    private void NotifyChange() => _services.GetService<IUniversalEndpointDataSource>()?.NotifyChange();
}
