using System.Net;
using Daldevel.PowerShellUniversal.Admin.V1;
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
        New-PSUEndpoint -Url '/limited' -Method 'GET' -Timeout 30 -Endpoint { throw 'limited failed' }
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
        var limited = await server.Client.GetAsync("/limited");
        Assert.Equal((HttpStatusCode.BadRequest, "limited failed"), (limited.StatusCode, await limited.Content.ReadAsStringAsync()));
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
    public async Task EndpointsJsonTagsAnOperationWhoseTagHasNoRecord()
    {
        await using var server = await ApiServer.StartAsync((".universal/endpoints.ps1", "New-PSUEndpoint -Url '/tagged' -Method 'GET' -Tag 'orphan' -Endpoint { 'tagged' }"));

        var request = new HttpRequestMessage(HttpMethod.Get, "/endpoints.json");
        request.Headers.Authorization = new("Bearer", server.GrantToken("reader", "Administrator"));
        var document = System.Text.Json.JsonDocument.Parse(await (await server.Client.SendAsync(request)).Content.ReadAsStringAsync());
        var operation = document.RootElement.GetProperty("paths").GetProperty("/tagged").GetProperty("get");
        Assert.True(operation.TryGetProperty("tags", out var tags));
        Assert.Equal("orphan", Assert.Single(tags.EnumerateArray()).GetString());
    }

    [Fact]
    public async Task DocumentationOfTheConfigurationServesTheEndpointsThatNameIt()
    {
        await using var server = await ApiServer.StartAsync(
            (".universal/endpointDocumentation.ps1", "New-PSUEndpointDocumentation -Name 'Docs1' -Url '/docs1'"),
            (".universal/endpoints.ps1", "New-PSUEndpoint -Url '/documented' -Method 'GET' -Documentation 'Docs1' -Endpoint { 'documented' }"));

        Assert.Contains("\"/documented\"", await server.Client.GetStringAsync("/docs1"));
    }

    [Fact]
    public async Task TheConsolesEndpointTestSendsTheRequestAsTheChosenRoleAndReturnsTheAnswer()
    {
        await using var server = await ApiServer.StartAsync((".universal/endpoints.ps1", Endpoints));
        var apis = new ApiAdministrationService.ApiAdministrationServiceClient(server.Channel(server.GrantToken("console", "Administrator")));
        var admin = (await apis.ListEndpointsAsync(new ListEndpointsRequest())).Endpoints.Single(m => m.Path == "/admin");
        var hello = (await apis.ListEndpointsAsync(new ListEndpointsRequest())).Endpoints.Single(m => m.Path == "/hello/:name");

        var greeting = await apis.InvokeEndpointTestAsync(new InvokeEndpointTestRequest { EndpointId = hello.Resource.Id, Form = new EndpointTestForm { Method = "GET", PathValues = { ["name"] = "Tester" } } });
        Assert.Equal(200, greeting.StatusCode);
        Assert.Equal("Hello Tester", greeting.Body);
        var asAdministrator = await apis.InvokeEndpointTestAsync(new InvokeEndpointTestRequest { EndpointId = admin.Resource.Id, Form = new EndpointTestForm { Method = "GET", Authenticate = true, User = "console", Roles = { "Administrator" } } });
        Assert.Equal("secret", asAdministrator.Body);
        var asReader = await apis.InvokeEndpointTestAsync(new InvokeEndpointTestRequest { EndpointId = admin.Resource.Id, Form = new EndpointTestForm { Method = "GET", Authenticate = true, User = "console", Roles = { "Reader" } } });
        Assert.Equal(403, asReader.StatusCode);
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

    /// <summary>The signed-in clients' hub takes an app token from the access_token query, as a browser client sends it.</summary>
    [Fact]
    public async Task TheSignedInHubTakesTheAccessTokenQueryAndRefusesACallWithoutIt()
    {
        await using var server = await ApiServer.StartAsync();
        var token = server.GrantToken("listener", "Reader");
        await using var anonymous = new HubConnectionBuilder().WithUrl(new Uri(server.Client.BaseAddress!, "/autheventhub?group=alerts")).Build();
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => anonymous.StartAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

        await using var connection = new HubConnectionBuilder().WithUrl(new Uri(server.Client.BaseAddress!, "/autheventhub?group=alerts&access_token=" + token)).Build();
        await connection.StartAsync();
        var connections = server.App.Services.GetRequiredService<IDatabase>().GetTable<EventHubConnection>();
        for (var i = 0; i < 100 && !connections.ToArray().Any(m => m.ConnectionId == connection.ConnectionId); i++)
            await Task.Delay(100);
        Assert.Equal("listener", connections.ToArray().Single(m => m.ConnectionId == connection.ConnectionId).UserName);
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
