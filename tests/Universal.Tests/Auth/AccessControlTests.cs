using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using Universal.Tests.Apis;
using UniversalAutomation.Common;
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

    /// <summary>
    /// A rule the administrator saves is written so that the file reads back (a script rule keeps
    /// its object type, the enum's first value); another role may not save rules.
    /// </summary>
    [Fact]
    public async Task AnAdministratorsScriptRuleIsWrittenAndReadBackAndOtherRolesMayNotSaveRules()
    {
        await using var server = await ApiServer.StartAsync();
        HttpRequestMessage Save(string role, string body) => new(HttpMethod.Post, "/api/v1/accessControl")
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", server.GrantToken(role.ToLowerInvariant(), role)) },
            Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json")
        };

        Assert.Equal(System.Net.HttpStatusCode.Forbidden, (await server.Client.SendAsync(Save("Ops", """{"role":"Ops","tag":"ops","type":1}"""))).StatusCode);
        (await server.Client.SendAsync(Save("Administrator", """{"role":"Ops","objectId":"a.ps1","objectType":0,"type":16}"""))).EnsureSuccessStatusCode();

        Assert.Contains("-ObjectType 'Script'", await File.ReadAllTextAsync(Path.Combine(server.Repository, ".universal", "accessControls.ps1")));
        server.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", server.GrantToken("reader", "Administrator"));
        var rules = await server.Client.GetStringAsync("/api/v1/accessControl");
        Assert.Contains("\"objectId\":\"a.ps1\",\"objectType\":0", rules);
        Assert.DoesNotContain("\"tag\":\"ops\"", rules);
    }

    /// <summary>
    /// Rules without a tag keep their ids when the file is read back, so the id the list gave
    /// a rule still deletes it after another rule was deleted.
    /// </summary>
    [Fact]
    public async Task ARuleWithoutATagIsDeletedByItsListedIdAfterAnotherRuleIsDeleted()
    {
        await using var server = await ApiServer.StartAsync((".universal/accessControls.ps1", """
            New-PSUAccessControl -Role 'Ops' -ObjectId 'a.ps1' -ObjectType Script -Type Execute
            New-PSUAccessControl -Role 'Ops' -ObjectId 'b.ps1' -ObjectType Script -Type Execute
            """));
        server.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", server.GrantToken("admin", "Administrator"));
        var ids = System.Text.Json.JsonDocument.Parse(await server.Client.GetStringAsync("/api/v1/accessControl")).RootElement.EnumerateArray()
            .ToDictionary(m => m.GetProperty("objectId").GetString()!, m => m.GetProperty("id").GetInt64());

        Assert.Equal(System.Net.HttpStatusCode.OK, (await server.Client.DeleteAsync($"/api/v1/accessControl/{ids["a.ps1"]}")).StatusCode);
        Assert.Equal(System.Net.HttpStatusCode.OK, (await server.Client.DeleteAsync($"/api/v1/accessControl/{ids["b.ps1"]}")).StatusCode);
        Assert.Equal("[]", await server.Client.GetStringAsync("/api/v1/accessControl"));
    }

    /// <summary>
    /// A user in both the Reader and the Execute role may run every script, as the Execute role
    /// alone allows; Reader's read-only access takes none of it away.
    /// </summary>
    [Fact]
    public async Task AUserInTheReaderAndExecuteRolesMayExecuteScripts()
    {
        await using var server = await ApiServer.StartAsync();
        using var scope = server.App.Services.CreateScope();
        var access = scope.ServiceProvider.GetRequiredService<IAccessControlService>();

        Assert.Equal(AccessControlType.View, access.AllowedAccess(["Reader"], AccessControlObjectType.Script));
        Assert.Equal(AccessControlType.Execute | AccessControlType.View, access.AllowedAccess(["Reader", "Execute"], AccessControlObjectType.Script));
    }
}
