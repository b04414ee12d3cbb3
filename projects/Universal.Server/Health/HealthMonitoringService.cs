using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Dtos;
using PowerShellUniversal.Services;

namespace Universal.Server.Services;

/// <summary>
/// Per-minute activity for the health monitoring panel and chart: API requests, app events and
/// user session starts.
/// While the server runs, this service writes one HealthActivityCount row per finished minute for
/// its own node (WriterId is one per process): the node's log entries of feature "Api" and "App"
/// and the sessions that connected to it that minute. GetAsync sums the rows of all writers per
/// minute; a minute without any row (no server was recording) has a null count.
/// </summary>
[Service(typeof(HealthMonitoringService), ServiceLifetime.Singleton)]
public class HealthMonitoringService : BackgroundService
{
    /// <summary>The window lengths, in minutes, the panel offers.</summary>
    public static readonly int[] AllowedMinutes = [10, 30, 60];

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<HealthMonitoringService> _logger;
    private readonly Guid _writerId = Guid.NewGuid();

    public HealthMonitoringService(IServiceScopeFactory scopeFactory, ILogger<HealthMonitoringService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// The minutes before <paramref name="nowUtc"/>: with 30 minutes at 12:00:40 UTC, the points
    /// are 11:30 to 11:59. Throws ArgumentOutOfRangeException for a window other than 10, 30 or 60
    /// minutes and UnauthorizedAccessException when the user may not read health checks.
    /// </summary>
    public async Task<HealthMonitoringSnapshot> GetAsync(ClaimsPrincipal user, int minutes, DateTime nowUtc, CancellationToken cancellationToken)
    {
        if (!AllowedMinutes.Contains(minutes))
        {
            throw new ArgumentOutOfRangeException(nameof(minutes), minutes, "The window must be 10, 30 or 60 minutes.");
        }

        using var scope = _scopeFactory.CreateScope();
        var permissions = scope.ServiceProvider.GetRequiredService<IPermissionHandler>();
        if (!await permissions.IsAuthorized(user, Resource.PlatformHealthChecks + "/read", null))
        {
            throw new UnauthorizedAccessException();
        }

        var end = Minute(nowUtc);
        var start = end.AddMinutes(-minutes);
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        var rows = await database.GetTable<HealthActivityCount>().QueryAsync(query =>
            Task.FromResult<IEnumerable<HealthActivityCount>>(query.Where(m => m.MinuteUtc >= start && m.MinuteUtc < end).ToArray()));
        cancellationToken.ThrowIfCancellationRequested();

        var byMinute = rows.GroupBy(m => m.MinuteUtc).ToDictionary(m => m.Key, m => m.ToArray());
        List<HealthMonitoringPoint> Series(Func<HealthActivityCount, long> count) =>
            Enumerable.Range(0, minutes).Select(i => start.AddMinutes(i))
                .Select(minute => new HealthMonitoringPoint(minute, byMinute.TryGetValue(minute, out var counts) ? counts.Sum(count) : null))
                .ToList();

        return new HealthMonitoringSnapshot
        {
            StartUtc = start,
            EndUtc = end,
            LastUpdatedUtc = rows.Any() ? rows.Max(m => m.UpdatedUtc) : null,
            ApiRequests = Series(m => m.ApiRequests),
            AppEvents = Series(m => m.AppEvents),
            SessionStarts = Series(m => m.SessionStarts)
        };
    }

    /// <summary>
    /// Stores this node's counts for the minute starting at <paramref name="minuteUtc"/>.
    /// </summary>
    public async Task RecordAsync(DateTime minuteUtc, CancellationToken cancellationToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        var node = scope.ServiceProvider.GetRequiredService<INodeNameService>().GetNodeName();
        var end = minuteUtc.AddMinutes(1);

        var logs = database.GetTable<LogEntry>();
        var row = new HealthActivityCount
        {
            MinuteUtc = minuteUtc,
            WriterId = _writerId,
            NodeName = node,
            ApiRequests = await logs.CountAsync(m => m.Feature == LogContext.ApiFeature && m.NodeName == node && m.TimeStamp >= minuteUtc && m.TimeStamp < end),
            AppEvents = await logs.CountAsync(m => m.Feature == LogContext.AppFeature && m.NodeName == node && m.TimeStamp >= minuteUtc && m.TimeStamp < end),
            SessionStarts = await database.GetTable<UserSession>().CountAsync(m => m.ComputerName == node && m.ConnectedTime >= minuteUtc && m.ConnectedTime < end),
            UpdatedUtc = DateTime.UtcNow
        };
        cancellationToken.ThrowIfCancellationRequested();

        var existing = await database.GetTable<HealthActivityCount>().FirstOrDefaultAsync(m => m.MinuteUtc == minuteUtc && m.WriterId == _writerId);
        if (existing == null)
        {
            await database.InsertAsync(row);
        }
        else
        {
            row.Id = existing.Id;
            await database.UpdateAsync(row);
        }
    }

    /// <summary>
    /// Records each minute once it has ended (a few seconds after, so its last entries are in).
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var now = DateTime.UtcNow;
            var next = Minute(now).AddMinutes(1).AddSeconds(5);
            await Task.Delay(next - now, stoppingToken);
            try
            {
                await RecordAsync(Minute(next).AddMinutes(-1), stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Failed to record health monitoring activity.");
            }
        }
    }

    private static DateTime Minute(DateTime utc) => new(utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, 0, DateTimeKind.Utc);
}
