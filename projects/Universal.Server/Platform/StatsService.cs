using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using UniversalAutomation.Common.Interfaces;

namespace PowerShellUniversal.Platform;

/// <summary>
/// The server's statistics (Get-PSUStats): jobs running, run, failed and waiting on feedback today,
/// the endpoint calls and app connections in progress (counted by the tracking members, in pairs),
/// the running apps, portal pages, schedules, job processes of this node, the licence and the
/// default environments; Uptime is the start time Initialize records. The counters are static, as
/// the gRPC call gets its own instance of the service.
/// </summary>
[Service(typeof(IStatsService), ServiceLifetime.Singleton, true)]
public class StatsService : IStatsService
{
    private static int _endpoints;
    private static int _sessions;
    private readonly IDatabase _database;
    private readonly IServiceProvider _services;

    public StatsService(IDatabase database, IServiceProvider services)
    {
        _database = database;
        _services = services;
    }

    [Permission(Resource.PlatformStats, "read")]
    public async Task<Stats> GetStatsAsync()
    {
        var today = DateTime.UtcNow.Date;
        var jobs = await _database.GetTable<Job>().QuerySingleAsync(q => Task.FromResult(new[]
        {
            q.Count(m => m.Status == JobStatus.Running),
            q.Count(m => m.CreatedTime >= today),
            q.Count(m => m.CreatedTime >= today && m.Status == JobStatus.Failed),
            q.Count(m => m.Status == JobStatus.WaitingOnFeedback)
        }));
        var settings = await _database.GetTable<Settings>().FirstOrDefaultAsync();
        var computer = _services.GetService<INodeNameService>()?.GetNodeName() ?? Environment.MachineName;
        var licenses = _services.GetRequiredService<ILicenseService>();
        var license = (await licenses.Get()).OrderByDescending(m => m.EndDate).FirstOrDefault();

        return new Stats
        {
            RunningJobs = jobs[0],
            JobsRunToday = jobs[1],
            JobsFailedToday = jobs[2],
            JobsWaitingOnFeedback = jobs[3],
            Endpoints = _endpoints,
            Sessions = _sessions,
            RunningDashboards = _services.GetService<UniversalDashboard.Interfaces.IDashboardManager>()?.GetRunningDashboards().Count ?? 0,
            Pages = await _database.GetTable<PortalPage>().QuerySingleAsync(q => Task.FromResult(q.Count())),
            ScheduledJobs = await _database.GetTable<Schedule>().QuerySingleAsync(q => Task.FromResult(q.Count())),
            Processes = await _database.GetTable<ChildProcess>().QuerySingleAsync(q => Task.FromResult(q.LongCount(m => m.Computer == computer))),
            Licensed = licenses.IsLicensed(),
            LicenseExpiration = license?.EndDate ?? default,
            LicensedName = license?.Licensee,
            LicenseStatus = license?.Status ?? "Unlicensed",
            DefaultEnvironment = settings?.DefaultEnvironment,
            ApiEnvironment = settings?.ApiEnvironment,
            SecurityEnvironment = settings?.SecurityEnvironment,
            Computer = computer,
            Uptime = Stats._uptime
        };
    }

    [PermissionNone]
    public void Initialize() => Stats._uptime = Process.GetCurrentProcess().StartTime.ToUniversalTime();

    [PermissionNone]
    public EndpointProfile TrackEndpoint(Endpoint endpoint)
    {
        Interlocked.Increment(ref _endpoints);
        return new EndpointProfile(endpoint, this);
    }

    [PermissionNone]
    public void EndTrackEndpoint(EndpointProfile endpoint) => Interlocked.Decrement(ref _endpoints);

    [PermissionNone]
    public void IncrementDashboardConnection(Dashboard dashboard) => Interlocked.Increment(ref _sessions);

    [PermissionNone]
    public void DecrementDashboardConnection(Dashboard dashboard) => Interlocked.Decrement(ref _sessions);
}
