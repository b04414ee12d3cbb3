using ChatModelStandIn;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using Universal.Tests.Admin;
using UniversalAutomation;
using Xunit;
using AgentModel = PowerShellUniversal.Models.Intelligence.AiAgent;
using AiProvider = PowerShellUniversal.Models.Intelligence.AiProvider;
using Variable = PowerShellUniversal.Variable;

namespace Universal.Tests.Intelligence;

public class AgentChatTests
{
    /// <summary>The agent "Editor" of the Custom provider at the chat model stand-in, offered in chat.</summary>
    private static async Task<(AdminServer Server, ChatModel Model, IntelligenceService.IntelligenceServiceClient Client)> StartAsync(bool availableInChat = true)
    {
        var model = await ChatModel.StartAsync("http://127.0.0.1:0");
        var server = await AdminServer.StartAsync();
        var services = server.App.Services;
        services.GetRequiredService<ISecretManagerService>().SetSecret("ModelKey", "local-key", "Database");
        services.GetRequiredService<IDatabase>().GetTable<Variable>().Insert(new Variable { Name = "ModelKey", Vault = "Database", Secret = true });
        services.GetRequiredService<IDatabase>().GetTable<AgentModel>().Insert(new AgentModel { Name = "Editor", Provider = AiProvider.Custom, Uri = model.Address + "/v1", Model = "local", Credential = "ModelKey", AvailableInChat = availableInChat });
        return (server, model, new IntelligenceService.IntelligenceServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator"))));
    }

    private static async Task<List<AdminChatUpdate>> SendAsync(IntelligenceService.IntelligenceServiceClient client, string path, string prompt)
    {
        using var call = client.SendChat(new AdminChatRequest { Path = path, AgentName = "Editor", Prompt = prompt });
        return await call.ResponseStream.ReadAllAsync().ToListAsync();
    }

    [Fact]
    public async Task AChatPromptRunsThroughTheAgentAndItsToolCallReadsTheRepositoryFile()
    {
        var (server, model, client) = await StartAsync();
        await using var _ = server;
        await using var __ = model;
        File.WriteAllText(Path.Combine(server.Repository, "notes.txt"), "Hello from the repository");

        var options = await client.GetChatOptionsAsync(new AdminChatRequest { Path = "/admin/automation/scripts/greet.ps1" });
        Assert.Equal(("Editor", "automation.scripts", "greet.ps1"), (options.SelectedAgent, options.ResourceType, options.ResourceIdentifier));

        var updates = await SendAsync(client, "/admin/automation/scripts/greet.ps1", "Read it with get_file_content path=notes.txt");

        var call = Assert.Single(updates, m => m.Kind == "ToolCall");
        Assert.Equal("get_file_content", call.ToolName);
        Assert.Contains("notes.txt", call.ArgumentsJson);
        Assert.Equal("Hello from the repository", Assert.Single(updates, m => m.Kind == "ToolResult").Message);
        Assert.Equal("get_file_content: Hello from the repository", updates.Last().Message);
        // The model got the resource's briefing and the key from the agent's secret.
        Assert.Contains(model.Requests, m => m.ToJsonString().Contains("Resource type: automation.scripts"));
        Assert.All(model.Keys, key => Assert.Equal("local-key", key));
    }

    [Fact]
    public async Task AWidgetChatWritesOnlyInsideTheWidgetsFolder()
    {
        var (server, model, client) = await StartAsync();
        await using var _ = server;
        await using var __ = model;

        // Without a path the write goes to the widget's Razor file.
        await SendAsync(client, "/admin/portal/components/Clock", "Use set_file_content content=\"<p>Clock</p>\"");
        Assert.Equal("<p>Clock</p>", File.ReadAllText(Path.Combine(server.Repository, "portal", "widgets", "Clock.razor")));

        var updates = await SendAsync(client, "/admin/portal/components/Clock", "Use set_file_content path=../../outside.txt content=x");
        Assert.Contains("outside the current resource scope", Assert.Single(updates, m => m.Kind == "ToolResult").Message);
        Assert.False(File.Exists(Path.Combine(server.Repository, "outside.txt")));
    }

    [Fact]
    public async Task AnAgentNotOfferedInChatIsRefused()
    {
        var (server, model, client) = await StartAsync(availableInChat: false);
        await using var _ = server;
        await using var __ = model;

        Assert.False((await client.GetChatOptionsAsync(new AdminChatRequest { Path = "/admin" })).Enabled);
        var error = await Assert.ThrowsAsync<RpcException>(() => SendAsync(client, "/admin", "hello"));
        Assert.Equal(StatusCode.InvalidArgument, error.StatusCode);
        Assert.Empty(model.Requests);
    }
}
