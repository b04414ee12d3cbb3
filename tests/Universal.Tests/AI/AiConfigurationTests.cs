using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using PowerShellUniversal;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Platform;
using Universal.Tests.Configuration;
using Xunit;

namespace Universal.Tests.AI;

public class AiConfigurationTests
{
    [Fact]
    public async Task AgentsToolsAndMcpServersAreReadFromTheRepositoryAndWrittenBack()
    {
        await using var server = await ConfigurationServer.StartAsync(new Dictionary<string, string>
        {
            [".universal/scripts.ps1"] = "New-PSUScript -Name 'greet.ps1' -Path 'greet.ps1'\n",
            ["greet.ps1"] = "param([Parameter(Mandatory)][string]$Name)\n\"Hello $Name\"\n",
            [".universal/tools.ps1"] = "New-PSUAiTool -Name 'Greet' -Description 'Greets someone.' -ScriptFullPath 'greet.ps1' -Mcp\n",
            [".universal/agents.ps1"] = "New-PSUAiAgent -Name 'Helper' -Provider Custom -Endpoint 'http://127.0.0.1:1/v1' -Model 'local' -Tool 'Greet' -ApiKey 'ModelKey'\n",
            [".universal/agents/Helper.md"] = "You greet people.",
            [".universal/mcpServers.ps1"] = "New-PSUMcpServer -Name 'Ops' -Url 'team/ops' -Tool 'Greet'\n"
        });
        var services = server.App.Services;
        var agents = services.GetRequiredService<IModelService<AiAgent>>();

        var agent = Assert.Single(await agents.GetAll());
        Assert.Equal(("ModelKey", "You greet people.", "Greet"), (agent.Credential, agent.Instructions, Assert.Single(agent.Tools)));
        Assert.Equal("greet.ps1", Assert.Single(await services.GetRequiredService<IModelService<AiTool>>().GetAll()).ScriptFullPath);
        Assert.Equal("team/ops", Assert.Single(await services.GetRequiredService<IModelService<McpServer>>().GetAll()).Url);
        await using (var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(server.App.Urls.Single() + "/api/v1/mcp/team/ops") })))
        {
            Assert.Equal("Greet", Assert.Single(await client.ListToolsAsync()).Name);
        }

        agent.Instructions = "You wave.";
        await agents.UpdateAsync(new ModelOperationContext<AiAgent>(agent) { Serialize = true });
        await services.GetRequiredService<IModelService<AiTool>>().CreateAsync(new ModelOperationContext<AiTool>(new AiTool { Name = "Wave", ScriptFullPath = "greet.ps1" }) { Serialize = true });

        var universal = Path.Combine(server.Repository, ".universal");
        Assert.Equal("You wave.", File.ReadAllText(Path.Combine(universal, "agents", "Helper.md")));
        Assert.Contains("-ApiKey 'ModelKey'", File.ReadAllText(Path.Combine(universal, "agents.ps1")));
        Assert.Contains("New-PSUAiTool -Name 'Wave'", File.ReadAllText(Path.Combine(universal, "tools.ps1")));
    }
}
