using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using Xunit;

namespace Universal.Tests.Diagnostics;

[Collection("Diagnostics")]
public class HealthCheckTests(TestServer server)
{
    [Fact]
    public async Task RunningTheChecksStoresTheCurrentResultPerNodeAndAFailingScriptIsAnError()
    {
        // The custom checks come from the repository's healthChecks.ps1 (TestServer.HealthChecks).
        var database = server.App.Services.GetRequiredService<IDatabase>();
        database.Insert(new ExecutionEnvironment { Name = "Moved pwsh", Path = "/nowhere/pwsh", Type = EnvironmentType.Custom });

        var checks = server.App.Services.GetRequiredService<IHealthCheckService>();
        checks.RunChecks();
        checks.RunChecks();

        var current = database.Get<HealthCheck>().Where(m => m.Current).ToDictionary(m => m.Name);
        Assert.All(current.Values, m => Assert.Equal(Environment.MachineName, m.Computer));
        Assert.Equal(HealthCheckLevel.Error, current["Failing script"].Status);
        Assert.Contains("the service is down", current["Failing script"].Message);
        Assert.Equal(HealthCheckLevel.Warning, current["Passing script"].Status);
        Assert.Equal(HealthCheckLevel.Error, current["Missing Environment"].Status);
        Assert.Contains("Memory Utilization", current.Keys);
        Assert.Equal("Disk Space", current["Disk Space"].Name);
        // The second run demoted the first run's rows.
        Assert.Equal(2, database.Get<HealthCheck>().Count(m => m.Name == "Failing script"));
    }
}
