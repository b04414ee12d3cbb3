using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;

namespace Universal.Server.Hubs;

/// <summary>
/// The event hubs Connect-PSUEventHub joins: a client connects with ?group=&lt;hub&gt; and receives
/// each event of that hub as a call of the method named like the hub (CLIXML text in, CLIXML text
/// out). "send" hands an event to all clients of a hub, "invoke" to one client and returns its
/// answer. Each connection is recorded (Get-PSUEventHubConnection). Mapped at /eventhub and, for
/// signed-in clients, at /autheventhub.
/// </summary>
public class EventHubService : Hub
{
    public const string Path = "/eventhub";
    public const string AuthenticatedPath = "/autheventhub";

    private readonly IServiceScopeFactory _scopes;

    public EventHubService(IServiceScopeFactory scopes)
    {
        _scopes = scopes;
    }

    public override async Task OnConnectedAsync()
    {
        var context = Context.GetHttpContext();
        var group = context?.Request.Query["group"].ToString();
        if (!string.IsNullOrEmpty(group))
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, group);
            using var scope = _scopes.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<EventHubConnection>().InsertAsync(new EventHubConnection
            {
                EventHub = group,
                ConnectionId = Context.ConnectionId,
                Computer = scope.ServiceProvider.GetRequiredService<INodeNameService>().GetNodeName(),
                RemoteIpAddress = context.Connection.RemoteIpAddress?.ToString(),
                UserName = Context.User?.Identity?.Name,
                Connected = DateTime.UtcNow
            });
        }

        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception exception)
    {
        using var scope = _scopes.CreateScope();
        var table = scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<EventHubConnection>();
        foreach (var connection in table.ToArray().Where(m => m.ConnectionId == Context.ConnectionId && m.Disconnected == null))
        {
            connection.Disconnected = DateTime.UtcNow;
            await table.UpdateAsync(connection);
        }

        await base.OnDisconnectedAsync(exception);
    }

    [HubMethodName("send")]
    public Task Send(string group, string data) => Clients.Group(group).SendAsync(group, data);

    [HubMethodName("invoke")]
    public Task<string> Invoke(string connectionId, string group, string data) => Clients.Client(connectionId).InvokeAsync<string>(group, data, Context.ConnectionAborted);

    /// <summary>
    /// Sends an event from the server: to every client of the hub, or to one connection whose
    /// answer is returned.
    /// </summary>
    public static async Task<string> SendEventAsync(IHubClients clients, WebsocketEvent websocketEvent, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(websocketEvent.ConnectionId))
        {
            await clients.Group(websocketEvent.Group).SendAsync(websocketEvent.Group, websocketEvent.Data, cancellationToken);
            return string.Empty;
        }

        return await clients.Client(websocketEvent.ConnectionId).InvokeAsync<string>(websocketEvent.Group, websocketEvent.Data, cancellationToken);
    }
}

/// <summary>
/// The event hub for signed-in clients (/autheventhub).
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer,Cookies")]
public class AuthenticatedEventHubService : EventHubService
{
    public AuthenticatedEventHubService(IServiceScopeFactory scopes) : base(scopes)
    {
    }
}
