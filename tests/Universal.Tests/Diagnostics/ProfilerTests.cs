using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Interfaces;
using StackExchange.Profiling;
using Xunit;

namespace Universal.Tests.Diagnostics;

public class ProfilerTests
{
    [Fact]
    public async Task EachRequestIsProfiledAndTheProfilerStepsTimeTheirWork()
    {
        await using var server = await TestServer.StartAsync();
        using var client = new HttpClient();
        var response = await client.GetAsync(server.App.Urls.Single() + "/anything");
        Assert.True(response.Headers.Contains("X-MiniProfiler-Ids"));

        var profiler = server.App.Services.GetRequiredService<IProfiler>();
        Assert.Null(profiler.Step("disabled"));
        profiler.Enabled = true;
        using (var root = profiler.Step("root"))
        {
            Assert.NotNull(root);
        }
    }
}
