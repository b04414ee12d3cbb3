using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using Xunit;
using ScriptModel = PowerShellUniversal.Script;

namespace Universal.Tests.Admin;

public class ConsoleServiceTests
{
    [Fact]
    public async Task AnAppTokenReadsTheHomePageTheNotificationsAndTheRecentScriptsInTheSearch()
    {
        await using var server = await AdminServer.StartAsync();
        using (var scope = server.App.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IModelService<ScriptModel>>().CreateAsync(new ScriptModel { Name = "Greeting.ps1", FullPath = "Greeting.ps1", Content = "'Hello'" });
        }

        var console = new ConsoleService.ConsoleServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator")));
        var home = await console.GetHomeAsync(new GetHomeRequest());
        Assert.Equal(Environment.MachineName, home.NodeName, ignoreCase: true);

        var toolbar = await console.GetToolbarAsync(new GetToolbarRequest());
        var notifications = await console.ListNotificationsAsync(new ConsoleNotificationsRequest { Page = 1, PageSize = 50 });
        Assert.Equal(toolbar.ErrorCount, notifications.Notifications.Count(item => item.Level == 2));

        var results = await console.SearchConsoleAsync(new SearchConsoleRequest());
        Assert.Contains(results.Groups.SelectMany(group => group.Items), item => item.Title == "Greeting.ps1");
    }

    [Fact]
    public async Task TheCallersAppTokensAreListedPageByPageWithAContinuationToken()
    {
        await using var server = await AdminServer.StartAsync();
        var token = await server.GrantTokenAsync("admin", "Administrator");
        await server.GrantTokenAsync("admin", "Reader");
        await server.GrantTokenAsync("admin", "Reader");
        await server.GrantTokenAsync("other", "Reader");

        var console = new ConsoleService.ConsoleServiceClient(server.Channel(token));
        var first = await console.ListUserTokensAsync(new UserTokensRequest { Page = 1, PageSize = 2 });
        Assert.Equal(2, first.Tokens.Count);
        Assert.Equal(3, first.Page.TotalCount);
        Assert.Equal("2", first.Page.ContinuationToken);

        var last = await console.ListUserTokensAsync(new UserTokensRequest { Page = 2, PageSize = 2 });
        Assert.Single(last.Tokens);
        Assert.Equal("", last.Page.ContinuationToken);
    }

    [Fact]
    public async Task SavingUserSettingsWithAStaleRevisionIsRefusedAndKeepsTheNewerSettings()
    {
        await using var server = await AdminServer.StartAsync();
        var console = new ConsoleService.ConsoleServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator")));
        var read = await console.GetUserSettingsAsync(new UserSettingsRequest());

        var saved = await console.SaveUserSettingsAsync(new SaveUserSettingsRequest { Settings = new UserSettingsSnapshot { PageSize = 50 }, ExpectedRevision = read.Revision, UpdateMask = new FieldMask { Paths = { "page_size" } } });
        Assert.Equal(50, saved.PageSize);

        var stale = await Assert.ThrowsAsync<RpcException>(async () => await console.SaveUserSettingsAsync(new SaveUserSettingsRequest { Settings = new UserSettingsSnapshot { PageSize = 10 }, ExpectedRevision = read.Revision, UpdateMask = new FieldMask { Paths = { "page_size" } } }));
        Assert.Equal(StatusCode.Aborted, stale.StatusCode);
        Assert.Equal(50, (await console.GetUserSettingsAsync(new UserSettingsRequest())).PageSize);
    }
}
