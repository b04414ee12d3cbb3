using System.Net.Http.Headers;
using Universal.Tests.Apis;
using Xunit;

namespace Universal.Tests.Auth;

public class AccessControlTests
{
    /// <summary>
    /// The rules of accessControls.ps1 are read at start and listed (licensed or not), but while
    /// the server is unlicensed a role they name is given no access by them.
    /// </summary>
    [Fact]
    public async Task RulesOfTheFileAreStoredAtStartAndGrantNothingWhileUnlicensed()
    {
        await using var server = await ApiServer.StartAsync((".universal/accessControls.ps1", """
            New-PSUAccessControl -Role 'Ops' -Tag 'ops' -Type View
            New-PSUAccessControl -Role 'Ops' -ObjectId 'a.ps1' -ObjectType Script -Type Execute
            """));
        server.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", server.GrantToken("ops", "Ops"));

        var rules = await server.Client.GetStringAsync("/api/v1/accessControl");
        Assert.Contains("\"tag\":\"ops\"", rules);
        Assert.Contains("\"objectId\":\"a.ps1\"", rules);
        Assert.Equal("0", await server.Client.GetStringAsync("/api/v1/accessControl/access/Script"));
    }
}
