using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Xunit;

namespace Universal.Tests.Admin;

public class AuthenticationServiceTests
{
    [Fact]
    public async Task AuthenticationMethodsNeedALicenceWhileTheServerHasNone()
    {
        await using var server = await AdminServer.StartAsync();
        var methods = new AuthenticationAdministrationService.AuthenticationAdministrationServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator")));
        var refused = await Assert.ThrowsAsync<RpcException>(() => methods.ListMethodsAsync(new ListAuthenticationMethodsRequest()).ResponseAsync);
        Assert.Equal("LicenseRequired", refused.Status.Detail);
    }
}
