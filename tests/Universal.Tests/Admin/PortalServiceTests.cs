using Daldevel.PowerShellUniversal.Admin.V1;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using Xunit;
using ScriptModel = PowerShellUniversal.Script;

namespace Universal.Tests.Admin;

public class PortalServiceTests
{
    [Fact]
    public async Task ThePortalListsTheScriptsTheCallersRolesMaySee()
    {
        await using var server = await AdminServer.StartAsync();
        using (var scope = server.App.Services.CreateScope())
        {
            var scripts = scope.ServiceProvider.GetRequiredService<IModelService<ScriptModel>>();
            await scripts.CreateAsync(new ScriptModel { Name = "Greeting.ps1", FullPath = "Greeting.ps1", Content = "'Hello'", Description = "Says hello" });
            await scripts.CreateAsync(new ScriptModel { Name = "Payroll.ps1", FullPath = "Payroll.ps1", Content = "'Pay'", Role = ["Administrator"] });
        }

        var portal = new PortalExperienceService.PortalExperienceServiceClient(server.Channel(await server.GrantTokenAsync("reader", "Reader")));
        var resources = (await portal.ListResourcesAsync(new ListPortalResourcesRequest())).Resources;
        var greeting = Assert.Single(resources);
        Assert.Equal(("Script", "Greeting.ps1", "./portal/scripts/Greeting.ps1"), (greeting.Kind, greeting.Title, greeting.Link));
        Assert.NotEqual("", greeting.Id);

        Assert.Empty((await portal.ListResourcesAsync(new ListPortalResourcesRequest { Search = "payroll" })).Resources);
    }
}
