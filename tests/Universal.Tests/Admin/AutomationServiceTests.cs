using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using Xunit;
using ScriptModel = PowerShellUniversal.Script;

namespace Universal.Tests.Admin;

public class AutomationServiceTests
{
    [Fact]
    public async Task AnAppTokenListsTheScriptsAndAReaderIsRefusedAWrite()
    {
        await using var server = await AdminServer.StartAsync();
        using (var scope = server.App.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IModelService<ScriptModel>>().CreateAsync(new ScriptModel { Name = "Hello.ps1", FullPath = "Hello.ps1", Content = "'Hello'" });
        }

        var admin = new AutomationService.AutomationServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator")));
        var scripts = await admin.ListScriptsAsync(new ListScriptsRequest());
        Assert.Contains(scripts.Scripts, script => script.Resource.Name == "Hello.ps1");

        var reader = new AutomationService.AutomationServiceClient(server.Channel(await server.GrantTokenAsync("reader", "Reader")));
        Assert.Contains((await reader.ListScriptsAsync(new ListScriptsRequest())).Scripts, script => script.Resource.Name == "Hello.ps1");
        var denied = await Assert.ThrowsAsync<RpcException>(async () => await reader.SaveScriptAsync(new SaveScriptRequest
        {
            Script = new Script { Resource = new ResourceRef { Name = "Other.ps1" }, Content = "'x'" }
        }));
        Assert.Equal(StatusCode.PermissionDenied, denied.StatusCode);
    }

    [Fact]
    public async Task AnAdministratorCreatesAndDeletesAScriptAndANewScriptStaysInTheRepository()
    {
        await using var server = await AdminServer.StartAsync();
        var admin = new AutomationService.AutomationServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator")));
        var created = await admin.SaveScriptAsync(new SaveScriptRequest { Script = new Script { Resource = new ResourceRef { Name = "Hello" }, Content = "'Hello'" } });
        Assert.Equal("Hello.ps1", created.Resource.Name);

        var refused = await Assert.ThrowsAsync<RpcException>(async () => await admin.SaveScriptAsync(new SaveScriptRequest
        {
            Script = new Script { Resource = new ResourceRef { Name = "../Other.ps1" }, Content = "'x'" }
        }));
        Assert.Equal(StatusCode.InvalidArgument, refused.StatusCode);
        Assert.False(File.Exists(Path.Combine(server.Folder, "Other.ps1")));

        var deleted = await admin.DeleteScriptAsync(new DeleteResourceRequest { Id = created.Resource.Id, ExpectedRevision = created.Resource.Revision });
        Assert.True(deleted.Deleted);
    }
}
