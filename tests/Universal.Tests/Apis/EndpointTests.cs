using System.Net;
using System.Text;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using Xunit;

namespace Universal.Tests.Apis;

public class EndpointTests
{
    private const string Endpoints = """
        New-PSUEndpoint -Url '/hello/:name' -Method 'GET' -Endpoint { "Hello $name" }
        New-PSUEndpoint -Url '/echo' -Method 'POST' -Endpoint { "$(($Body | ConvertFrom-Json).value * 2)" }
        New-PSUEndpoint -Url '/admin' -Method 'GET' -Authentication -Role 'Administrator' -Endpoint { 'secret' }
        New-PSUEndpoint -Url '/created' -Method 'GET' -Endpoint { New-PSUApiResponse -StatusCode 201 -Body 'made' }
        New-PSUEndpoint -Url '/user/(?<id>\d+)' -RegEx -Method 'GET' -Endpoint { "user $id" }
        """;

    [Fact]
    public async Task EndpointsOfTheConfigurationAnswerOnTheirUrls()
    {
        await using var server = await ApiServer.StartAsync((".universal/endpoints.ps1", Endpoints));

        Assert.Equal("Hello World", await server.Client.GetStringAsync("/hello/World"));
        var echo = await server.Client.PostAsync("/echo", new StringContent("{\"value\":21}", Encoding.UTF8, "application/json"));
        Assert.Equal("42", await echo.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client.GetAsync("/admin")).StatusCode);
        var created = await server.Client.GetAsync("/created");
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        Assert.Equal("made", await created.Content.ReadAsStringAsync());
        Assert.Equal("user 17", await server.Client.GetStringAsync("/user/17"));
    }

    [Fact]
    public async Task EndpointsJsonDocumentsTheEndpointsForASignedInCaller()
    {
        await using var server = await ApiServer.StartAsync((".universal/endpoints.ps1", Endpoints));

        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client.GetAsync("/endpoints.json")).StatusCode);
        var request = new HttpRequestMessage(HttpMethod.Get, "/endpoints.json");
        request.Headers.Authorization = new("Bearer", server.GrantToken("reader", "Administrator"));
        var document = await (await server.Client.SendAsync(request)).Content.ReadAsStringAsync();
        Assert.Contains("\"/hello/{name}\"", document);
        Assert.Contains("\"/echo\"", document);
    }

    [Fact]
    public async Task EndpointTestServiceSendsTheRequestAndReturnsTheAnswer()
    {
        await using var server = await ApiServer.StartAsync((".universal/endpoints.ps1", Endpoints));
        using var scope = server.App.Services.CreateScope();

        var response = await scope.ServiceProvider.GetRequiredService<IEndpointTestService>().InvokeTest(new EndpointTestRequest
        {
            Url = new Uri(server.Client.BaseAddress!, "/hello/Tester").ToString(),
            Method = "GET"
        });
        Assert.Equal(200, response.StatusCode);
        Assert.Equal("Hello Tester", response.Body);
    }

    [Fact]
    public async Task TheThirdCallInATwoPerMinuteLimitIsRefused()
    {
        await using var server = await ApiServer.StartAsync(
            (".universal/endpoints.ps1", "New-PSUEndpoint -Url '/limited' -Method 'GET' -Endpoint { 'ok' }"),
            (".universal/ratelimits.ps1", "New-PSURateLimit -Endpoint 'GET|/limited' -Period ([TimeSpan]::FromMinutes(1)) -Limit 2"));

        Assert.Equal(HttpStatusCode.OK, (await server.Client.GetAsync("/limited")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await server.Client.GetAsync("/limited")).StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, (await server.Client.GetAsync("/limited")).StatusCode);
    }

    [Fact]
    public async Task PublishedFolderServesItsFilesAndRefusesAnonymousCallsWhereSignInIsSet()
    {
        await using var server = await ApiServer.StartAsync(
            ("files/readme.txt", "published text"),
            (".universal/publishedFolders.ps1", """
                New-PSUPublishedFolder -Name 'Files' -RequestPath '/files' -Path 'files'
                New-PSUPublishedFolder -Name 'Private' -RequestPath '/private' -Path 'files' -Authentication
                """));

        Assert.Equal("published text", await server.Client.GetStringAsync("/files/readme.txt"));
        Assert.Equal(HttpStatusCode.NotFound, (await server.Client.GetAsync("/files/missing.txt")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client.GetAsync("/private/readme.txt")).StatusCode);
    }

    [Fact]
    public async Task EventFromTheServerReachesAConnectedClient()
    {
        await using var server = await ApiServer.StartAsync();
        await using var connection = new HubConnectionBuilder().WithUrl(new Uri(server.Client.BaseAddress!, "/eventhub?group=alerts")).Build();
        var received = new TaskCompletionSource<string>();
        connection.On<string, string>("alerts", data => { received.TrySetResult(data); return "handled"; });
        await connection.StartAsync();
        // The hub joins the group after the handshake; its connection row is written once it has.
        var connections = server.App.Services.GetRequiredService<IDatabase>().GetTable<EventHubConnection>();
        for (var i = 0; i < 100 && !connections.ToArray().Any(m => m.ConnectionId == connection.ConnectionId); i++)
            await Task.Delay(100);

        var client = server.App.Services.GetRequiredService<IClient>();
        await client.SendWebSocketEvent(new WebsocketEvent { Group = "alerts", Data = "disk full" });
        Assert.Equal("disk full", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        var answer = await client.SendWebSocketEvent(new WebsocketEvent { Group = "alerts", Data = "again", ConnectionId = connection.ConnectionId });
        Assert.Equal("handled", answer.Data);
    }
}
