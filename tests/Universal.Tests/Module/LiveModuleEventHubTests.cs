using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using Xunit;
using static Universal.Tests.Module.LiveModuleTests;

namespace Universal.Tests.Module;

/// <summary>
/// Get-PSUEventHub (the hubs of the EventHubs table, by name and id) and New-PSUEndpoint against
/// the started server.
/// </summary>
public class LiveModuleEventHubTests
{
    [Fact]
    public async Task EventHubsAreListedAndFoundByNameAndId()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            var hub = await server.App.Services.GetRequiredService<IDatabase>().GetTable<EventHub>().InsertAsync(new EventHub { Name = "alerts" });

            Assert.Equal(new object[] { "alerts" }, Run(shell, "Get-PSUEventHub | ForEach-Object Name"));
            Assert.Equal(hub.Id, Assert.IsType<EventHub>(Run(shell, "Get-PSUEventHub -Name alerts").Single()).Id);
            Assert.Equal(new object[] { "alerts" }, Run(shell, $"(Get-PSUEventHub -Id {hub.Id}).Name"));
        }
    }

    [Fact]
    public async Task AnEndpointIsCreatedOnTheServer()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "New-PSUEndpoint -Url /hello -Method GET -Endpoint { 'hi' } | Out-Null");

            var endpoint = Assert.Single(await server.App.Services.GetRequiredService<IDatabase>().GetTable<Endpoint>().GetAsync(), m => m.Url == "/hello");
            Assert.Contains("'hi'", endpoint.ScriptBlock);
        }
    }
}
