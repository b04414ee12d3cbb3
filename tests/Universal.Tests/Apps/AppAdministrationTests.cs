using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using Universal.Tests.Admin;
using Xunit;
using Dashboard = PowerShellUniversal.Dashboard;

namespace Universal.Tests.Apps;

/// <summary>
/// The admin console's app view through AppAdministrationService: an app is started, its status,
/// the process its page ran in and its log are read from the running server, and stop ends it.
/// </summary>
public class AppAdministrationTests
{
    [Fact]
    public async Task AnAppsStatusProcessAndLogAreReadThroughTheAppService()
    {
        await using var server = await AdminServer.StartAsync();
        long id;
        using (var scope = server.App.Services.CreateScope())
        {
            id = (await scope.ServiceProvider.GetRequiredService<IModelService<Dashboard>>().CreateAsync(new Dashboard
            {
                Name = "Status",
                BaseUrl = "/status-app",
                Content = "New-UDApp -Title 'Status App' -Pages @(New-UDPage -Name 'Home' -Content { New-UDTypography -Text 'Up' })"
            })).Id;
        }

        var apps = new AppAdministrationService.AppAdministrationServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator")));
        var started = await apps.InvokeAppAsync(new AppActionRequest { AppId = id.ToString(), Action = "start" });
        Assert.Equal("Started", started.Status);
        Assert.Equal("Started", (await apps.GetAppAsync(new GetAppRequest { Id = id.ToString() })).Status);

        using var http = new HttpClient { BaseAddress = new Uri(server.App.Urls.Single()) };
        Assert.Contains("<p>Up</p>", await http.GetStringAsync("/status-app"));

        var session = Assert.Single((await apps.ListAppSessionsAsync(new ListAppSessionsRequest { AppId = id.ToString() })).Sessions);
        var endpoint = Assert.Single(session.Endpoints);
        Assert.NotEqual(Environment.ProcessId, endpoint.ProcessId);
        Assert.NotEqual(0, endpoint.ProcessId);

        var log = await apps.ReadAppLogAsync(new ReadEndpointLogRequest { EndpointId = id.ToString() });
        Assert.Contains("Running app startup script.", log.Text);
        Assert.Contains("Startup complete.", log.Text);

        Assert.Equal("Stopped", (await apps.InvokeAppAsync(new AppActionRequest { AppId = id.ToString(), Action = "stop" })).Status);
        Assert.Empty((await apps.ListAppSessionsAsync(new ListAppSessionsRequest { AppId = id.ToString() })).Sessions);

        var reader = new AppAdministrationService.AppAdministrationServiceClient(server.Channel(await server.GrantTokenAsync("reader", "Reader")));
        var denied = await Assert.ThrowsAsync<RpcException>(() => reader.InvokeAppAsync(new AppActionRequest { AppId = id.ToString(), Action = "start" }).ResponseAsync);
        Assert.Equal(StatusCode.PermissionDenied, denied.StatusCode);
    }
}
