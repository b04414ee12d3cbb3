using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using PowerShellUniversal;
using Universal.Tests.Configuration;
using Xunit;

namespace Universal.Tests.AI;

public class McpServerTests
{
    [Fact]
    public async Task McpClientListsAndCallsAToolWithinTheRateLimit()
    {
        await using var server = await ConfigurationServer.StartAsync(new Dictionary<string, string>());
        await AiRepository.AddAgentAsync(server.App.Services, "http://127.0.0.1:1");
        var database = server.App.Services.GetRequiredService<IDatabase>();
        var settings = database.GetTable<Settings>().FirstOrDefault() ?? database.GetTable<Settings>().Insert(new Settings());
        settings.McpToolRateLimitPerMinute = 1;
        database.GetTable<Settings>().Update(settings);

        await using var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(server.App.Urls.Single() + "/api/v1/mcp") }));
        var tool = Assert.Single(await client.ListToolsAsync());
        Assert.Equal("Greet", tool.Name);
        Assert.Contains("\"Name\"", tool.JsonSchema.GetRawText());

        var result = await client.CallToolAsync("Greet", new Dictionary<string, object> { ["Name"] = "MCP" });
        Assert.True(result.IsError != true, string.Join(" ", result.Content.OfType<TextContentBlock>().Select(m => m.Text)));
        Assert.Equal("Output - Hello MCP", Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text);
        var job = Assert.Single(database.GetTable<Job>().Get());
        Assert.Equal(JobSource.McpTool, job.Source);

        // One call a minute: the next is refused before a job starts.
        var refused = await client.CallToolAsync("Greet", new Dictionary<string, object> { ["Name"] = "again" });
        Assert.True(refused.IsError);
        Assert.Single(database.GetTable<Job>().Get());
    }
}
