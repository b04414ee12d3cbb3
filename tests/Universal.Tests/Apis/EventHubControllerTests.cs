using System.Net;
using System.Net.Http.Headers;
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
}
