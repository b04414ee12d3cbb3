using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Universal.Tests.Plugins;

public class YarpPluginTests
{
    [Fact]
    public async Task ARouteOfTheReverseProxySectionAnswersWithTheOtherServer()
    {
        // The other server: a second local HTTP listener.
        var backendBuilder = WebApplication.CreateSlimBuilder();
        backendBuilder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var backend = backendBuilder.Build();
        backend.MapGet("/hello", (HttpRequest request) => $"other server: {request.Path}{request.QueryString}");
        await backend.StartAsync();

        var folder = Directory.CreateTempSubdirectory("psu-yarp-").FullName;
        var app = Universal.Server.Program.CreateApplication(new[]
        {
            "--urls", "http://127.0.0.1:0",
            $"--Data:ConnectionString=Data Source={Path.Combine(folder, "psu.db")}",
            $"--Data:RepositoryPath={Path.Combine(folder, "Repository")}",
            "--Plugins:0=SQLite", "--Plugins:1=YARP",
            "--ReverseProxy:Routes:other:ClusterId=other",
            "--ReverseProxy:Routes:other:Match:Path=/other/{**rest}",
            "--ReverseProxy:Routes:other:Transforms:0:PathRemovePrefix=/other",
            $"--ReverseProxy:Clusters:other:Destinations:one:Address={backend.Urls.Single()}"
        });
        await app.StartAsync();
        try
        {
            using var client = new HttpClient { BaseAddress = new Uri(app.Urls.Single()) };
            Assert.Equal("other server: /hello?a=1", await client.GetStringAsync("/other/hello?a=1"));
        }
        finally
        {
            await app.StopAsync();
            await app.DisposeAsync();
            Directory.Delete(folder, true);
        }
    }
}
