using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Xunit;

namespace Universal.Tests.Admin;

public class ApiServiceTests
{
    [Fact]
    public async Task AnAppTokenCreatesListsChangesAndDeletesAnEndpointAgainstItsRevision()
    {
        await using var server = await AdminServer.StartAsync();
        var apis = new ApiAdministrationService.ApiAdministrationServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator")));
        var created = await apis.SaveEndpointAsync(new SaveEndpointRequest
        {
            Endpoint = new Endpoint { Path = "/hello", Authentication = "false", Content = "'Hello'", Methods = { "GET" } }
        });
        Assert.Contains((await apis.ListEndpointsAsync(new ListEndpointsRequest())).Endpoints, item => item.Path == "/hello");

        var change = new SaveEndpointRequest { Endpoint = created.Clone(), ExpectedRevision = created.Version.Revision, UpdateMask = new FieldMask { Paths = { "description" } } };
        change.Endpoint.Description = "Greets";
        var changed = await apis.SaveEndpointAsync(change);
        Assert.Equal("Greets", changed.Description);
        Assert.Equal("'Hello'", changed.Content);

        // The revision read before the change no longer holds.
        var stale = await Assert.ThrowsAsync<RpcException>(() => apis.DeleteEndpointAsync(new DeleteResourceRequest { Id = created.Resource.Id, ExpectedRevision = created.Version.Revision }).ResponseAsync);
        Assert.Equal(StatusCode.Aborted, stale.StatusCode);
        Assert.True((await apis.DeleteEndpointAsync(new DeleteResourceRequest { Id = changed.Resource.Id, ExpectedRevision = changed.Version.Revision })).Deleted);
        Assert.Empty((await apis.ListEndpointsAsync(new ListEndpointsRequest())).Endpoints);
    }
}
