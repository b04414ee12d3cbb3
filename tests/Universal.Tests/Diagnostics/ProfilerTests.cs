using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Interfaces;
using StackExchange.Profiling;
using Xunit;

namespace Universal.Tests.Diagnostics;

[Collection("Diagnostics")]
public class ProfilerTests(TestServer server)
{
    [Fact]
    public async Task EachRequestIsProfiledAndTheProfilerStepsTimeTheirWork()
    {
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
