using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using OtlpReceiver;
using Xunit;

namespace Universal.Tests.Plugins;

public class OpenTelemetryPluginTests
{
    [Fact]
    public async Task TracesAndEndpointMetricsReachTheOtlpAddressOfTheSettings()
    {
        await using var receiver = await Receiver.StartAsync("http://127.0.0.1:0");
        receiver.Output = _ => { };

        var folder = Directory.CreateTempSubdirectory("psu-otel-").FullName;
        var app = Universal.Server.Program.CreateApplication(new[]
        {
            "--urls", "http://127.0.0.1:0",
            $"--Data:ConnectionString=Data Source={Path.Combine(folder, "psu.db")}",
            $"--Data:RepositoryPath={Path.Combine(folder, "Repository")}",
            "--Plugins:0=SQLite", "--Plugins:1=OpenTelemetry",
            "--OpenTelemetry:ServiceName=psu-test",
            // The traces go to /v1/traces beside it.
            $"--OpenTelemetry:Otlp:Endpoint={receiver.Address}/v1/metrics"
        });
        // An API endpoint as the REST API's endpoint source maps it: the endpoint model in its metadata.
        app.MapGet("/api/hello", () => "hello").WithMetadata(new PowerShellUniversal.Endpoint { Url = "/hello" });
        await app.StartAsync();
        try
        {
            using var client = new HttpClient { BaseAddress = new Uri(app.Urls.Single()) };
            Assert.Equal("hello", await client.GetStringAsync("/api/hello"));
            Assert.False((await client.GetAsync("/elsewhere")).IsSuccessStatusCode);
        }
        finally
        {
            // Stopping flushes the exporters.
            await app.StopAsync();
            await app.DisposeAsync();
            Directory.Delete(folder, true);
        }

        var span = Assert.Single(receiver.Spans, m => m.Attributes.GetValueOrDefault("url.path") == "/api/hello");
        Assert.Equal(("psu-test", "GET", "200"), (span.Service, span.Attributes["http.request.method"], span.Attributes["http.response.status_code"]));

        // Only the API endpoint is counted, once, with its route; the metric is cumulative, so take the last export.
        var count = receiver.Metrics.Last(m => m.Name == "PSU.Endpoint.Execution.Count");
        var point = Assert.Single(count.Points);
        Assert.Equal((1d, "/hello", "200"), (point.Value, point.Attributes["http.route"], point.Attributes["http.response.status_code"]));
        Assert.Equal(5d, receiver.Metrics.Last(m => m.Name == "PSU.Endpoint.Execution.OutgoingContentLength").Points.Single().Sum);
    }
}
