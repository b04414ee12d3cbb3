using System.Security.Claims;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using Universal.Server.Services;
using Xunit;

namespace Universal.Tests.Diagnostics;

[Collection("Diagnostics")]
public class HealthMonitoringTests(TestServer server)
{
    [Fact]
    public async Task RecordedMinutesFeedTheSnapshotAndMinutesWithoutRecordsStayEmpty()
    {
        var database = server.App.Services.GetRequiredService<IDatabase>();
        var minute = new DateTime(2026, 1, 5, 10, 20, 0, DateTimeKind.Utc);
        var node = Environment.MachineName;
        database.Insert(new LogEntry { Feature = "Api", NodeName = node, TimeStamp = minute.AddSeconds(10), Message = "GET /a", Level = "Information" });
        database.Insert(new LogEntry { Feature = "Api", NodeName = node, TimeStamp = minute.AddSeconds(50), Message = "GET /b", Level = "Information" });
        database.Insert(new LogEntry { Feature = "App", NodeName = node, TimeStamp = minute.AddMinutes(1), Message = "next minute", Level = "Information" });
        database.Insert(new UserSession { UserName = "admin", ComputerName = node, ConnectedTime = minute.AddSeconds(30) });

        var monitoring = server.App.Services.GetRequiredService<HealthMonitoringService>();
        await monitoring.RecordAsync(minute, default);

        var admin = new ClaimsPrincipal(new ClaimsIdentity([new Claim("PSUPermission", "(.*)")], "Cookies"));
        var snapshot = await monitoring.GetAsync(admin, 10, minute.AddMinutes(5).AddSeconds(20), default);
        Assert.Equal(minute.AddMinutes(-5), snapshot.StartUtc);
        var recorded = snapshot.ApiRequests.Single(m => m.Count != null);
        Assert.Equal((minute, 2L), (recorded.MinuteUtc, recorded.Count.Value));
        Assert.Equal(1, snapshot.SessionStarts.Single(m => m.MinuteUtc == minute).Count);
        Assert.Equal(0, snapshot.AppEvents.Single(m => m.MinuteUtc == minute).Count);
        Assert.Equal(9, snapshot.AppEvents.Count(m => m.Count == null));

        var reader = new ClaimsPrincipal(new ClaimsIdentity([new Claim("PSUPermission", "apis/read")], "Cookies"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => monitoring.GetAsync(reader, 10, minute, default));
    }
}
