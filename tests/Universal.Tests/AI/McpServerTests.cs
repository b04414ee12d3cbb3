using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using PowerShellUniversal;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Platform;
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

    [Fact]
    public async Task AToolJobThatEndsTimedOutOrWithAWarningIsReportedAsEnded()
    {
        await using var server = await ConfigurationServer.StartAsync(new Dictionary<string, string>());
        await AiRepository.AddAgentAsync(server.App.Services, "http://127.0.0.1:1");
        using (var scope = server.App.Services.CreateScope())
        {
            var scripts = scope.ServiceProvider.GetRequiredService<IModelService<Script>>();
            await scripts.CreateAsync(new Script { Name = "slow.ps1", FullPath = "slow.ps1", Content = "'started'\nStart-Sleep -Seconds 20\n", TimeOut = 0.02 });
            await scripts.CreateAsync(new Script { Name = "warn.ps1", FullPath = "warn.ps1", Content = "Write-Warning 'careful'\n'done'\n" });
        }
        var database = server.App.Services.GetRequiredService<IDatabase>();
        database.GetTable<AiTool>().Insert(new AiTool { Name = "Slow", Description = "Runs past its time limit.", ScriptFullPath = "slow.ps1", Mcp = true });
        database.GetTable<AiTool>().Insert(new AiTool { Name = "Warn", Description = "Warns, then answers.", ScriptFullPath = "warn.ps1", Mcp = true });

        await using var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(server.App.Urls.Single() + "/api/v1/mcp") }));

        // The script's own time limit (about a second) ends the job long before the 30-second wait.
        var timedOut = await client.CallToolAsync("Slow", new Dictionary<string, object>());
        var timedOutText = Assert.IsType<TextContentBlock>(Assert.Single(timedOut.Content)).Text;
        Assert.True(timedOut.IsError);
        Assert.StartsWith("Tool 'Slow' failed.", timedOutText);
        Assert.Contains("Status: TimedOut", timedOutText);

        var warned = await client.CallToolAsync("Warn", new Dictionary<string, object>());
        Assert.True(warned.IsError != true, string.Join(" ", warned.Content.OfType<TextContentBlock>().Select(m => m.Text)));
        Assert.Contains("Output - done", Assert.IsType<TextContentBlock>(Assert.Single(warned.Content)).Text);
    }
}
