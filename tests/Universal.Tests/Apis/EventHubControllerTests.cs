using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using Xunit;

namespace Universal.Tests.Apis;

public class EventHubControllerTests
{
    /// <summary>
    /// api/v1/eventhub lists the stored hubs and their connections; an unknown hub is not found.
    /// </summary>
    [Fact]
    public async Task HubsAndConnectionsAreListedAndAnUnknownHubIsNotFound()
    {
        await using var server = await ApiServer.StartAsync();
        server.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", server.GrantToken("admin", "Administrator"));
        var database = server.App.Services.GetRequiredService<IDatabase>();
        await database.GetTable<EventHub>().InsertAsync(new EventHub { Name = "alerts" });
        await database.GetTable<EventHubConnection>().InsertAsync(new EventHubConnection { EventHub = "alerts", ConnectionId = "c1", Connected = DateTime.UtcNow });

        Assert.Contains("\"name\":\"alerts\"", await server.Client.GetStringAsync("/api/v1/eventhub"));
        Assert.Contains("\"connectionId\":\"c1\"", await server.Client.GetStringAsync("/api/v1/eventhub/connections"));
        Assert.Equal(HttpStatusCode.NotFound, (await server.Client.DeleteAsync("/api/v1/eventhub/999")).StatusCode);
    }

    /// <summary>
    /// A hub made through POST is listed and written to eventHubs.ps1 as a New-PSUEventHub call.
    /// </summary>
    [Fact]
    public async Task APostedHubIsListedAndWrittenToEventHubsPs1()
    {
        await using var server = await ApiServer.StartAsync();
        server.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", server.GrantToken("admin", "Administrator"));

        var response = await server.Client.PostAsync("/api/v1/eventhub", new StringContent("{\"name\":\"orders\"}", Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("\"name\":\"orders\"", await server.Client.GetStringAsync("/api/v1/eventhub"));
        Assert.Contains("New-PSUEventHub -Name 'orders'", File.ReadAllText(Path.Combine(server.Repository, ".universal", "eventHubs.ps1")));
    }
}
