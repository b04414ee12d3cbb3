using System.Collections;
using System.Net;
using System.Reflection;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using UniversalAutomation;
using Xunit;
using static Universal.Tests.Module.LiveModuleTests;

namespace Universal.Tests.Module;

/// <summary>
/// The API, event hub and health check, app and portal, and desktop item cmdlets of the Universal
/// module against the started server, in a runspace connected with an app token.
/// </summary>
public class LiveModuleApiAppTests
{
    [Fact]
    public async Task AnEndpointIsInvokedByUrlAndRateLimitedAndTestsNeedALicence()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "New-PSUEndpoint -Url /hello -Method GET -Endpoint { 'hi' } | Out-Null; New-PSUEndpoint -Url '/user/:name' -Method GET -Endpoint { \"hi $Name\" } | Out-Null");
            Assert.Equal(new object[] { "/hello", "/user/:name" }, Run(shell, "Get-PSUEndpoint | ForEach-Object Url | Sort-Object"));
            Assert.Equal(new object[] { "hi" }, Run(shell, "Invoke-PSUEndpoint -Url /hello"));
            Assert.Equal(new object[] { "hi ann" }, Run(shell, "Invoke-PSUEndpoint -Url /user/ann"));
            Assert.Throws<InvalidOperationException>(() => Run(shell, "Invoke-PSUEndpoint -Url /hello -Method POST"));

            Run(shell, "New-PSURateLimit -Endpoint 'GET|/hello' -Period '00:01:00' -Limit 2 | Out-Null");
            using var http = new HttpClient();
            var codes = new List<HttpStatusCode>();
            for (var i = 0; i < 3; i++)
                codes.Add((await http.GetAsync(server.App.Urls.Single() + "/hello")).StatusCode);
            Assert.Equal(new[] { HttpStatusCode.OK, HttpStatusCode.OK, HttpStatusCode.TooManyRequests }, codes);

            var refused = Assert.Throws<InvalidOperationException>(() => Run(shell, "Invoke-PSUTest -Path ."));
            Assert.Contains("LicenseRequired", refused.Message);
        }
    }

    [Fact]
    public async Task AnEventHubIsJoinedOverTheConnectionAndAHealthCheckWithoutAScriptIsBuiltIn()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "Connect-PSUEventHub -Hub modapi -ScriptBlock { $EventData }");
            try
            {
                // The server records the connection once the hub has joined it, which may follow the handshake.
                var users = Run(shell, "Get-PSUEventHubConnection -Hub modapi -Active | ForEach-Object UserName");
                for (var i = 0; i < 50 && users.Count == 0; i++)
                {
                    await Task.Delay(100);
                    users = Run(shell, "Get-PSUEventHubConnection -Hub modapi -Active | ForEach-Object UserName");
                }

                Assert.Equal(new object[] { "admin" }, users);
            }
            finally
            {
                var connections = (IDictionary)typeof(ConnectEventHubCommand).GetField("_connections", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
                await ((HubConnection)connections["modapi"]!).DisposeAsync();
                connections.Remove("modapi");
            }

            Run(shell, "New-PSUHealthCheck -Name Disk -Disabled | Out-Null; New-PSUHealthCheck -Name Mine -ScriptBlock { New-PSUHealthCheckResult -Message ok } | Out-Null");
            var checks = (await server.App.Services.GetRequiredService<IDatabase>().GetTable<CustomHealthCheck>().GetAsync()).ToDictionary(m => m.Name!, m => m.BuiltIn);
            Assert.True(checks["Disk"]);
            Assert.False(checks["Mine"]);
        }
    }

    [Fact]
    public async Task AnAppIsStartedAndStoppedItsPagesReadAndPortalItemsMade()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            var app = Assert.IsType<Dashboard>(Run(shell, "New-PSUApp -Name app1 -BaseUrl /app1 -Content { New-UDApp -Content { 'x' } }").Single());
            try
            {
                Run(shell, "Start-PSUApp -Name app1");
                Assert.NotEqual(DashboardStatus.Stopped, Assert.IsType<Dashboard>(Run(shell, "Get-PSUApp -Name app1").Single()).Status);
            }
            finally
            {
                Run(shell, "Stop-PSUApp -Name app1");
            }

            Assert.Equal(DashboardStatus.Stopped, Assert.IsType<Dashboard>(Run(shell, "Get-PSUApp -Name app1").Single()).Status);

            // Get-UDPage as an app's runspace calls it: through the server's integrated client.
            await server.App.Services.GetRequiredService<IDatabase>().GetTable<DashboardPage>().InsertAsync(new DashboardPage { Name = "home", DashboardId = app.Id, Definition = "'home page'" });
            shell.Runspace.SessionStateProxy.SetVariable("UniversalClient", server.App.Services.GetRequiredService<IClient>());
            shell.Runspace.SessionStateProxy.SetVariable("DashboardId", app.Id);
            shell.Runspace.SessionStateProxy.SetVariable("PSUAppUsesDatabaseContent", true);
            Assert.Equal(new object[] { "home page" }, Run(shell, "Get-UDPage -Name Home -Integrated"));

            Run(shell, "New-PSUPortalComponent -Name comp1 -Title Comp | Out-Null; New-PSUPortalPage -Name page1 -Role Administrator | Out-Null");
            var database = server.App.Services.GetRequiredService<IDatabase>();
            Assert.Equal("Comp", Assert.Single(await database.GetTable<PortalComponent>().GetAsync()).Title);
            Assert.Equal(new[] { "Administrator" }, Assert.Single(await database.GetTable<PortalPage>().GetAsync()).Role);
        }
    }

    [Fact]
    public async Task DesktopItemsKeepTheirScriptParametersWhenTheirFilesAreReadAgain()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "New-PSUScript -Name desk.ps1 -ScriptBlock { param($Who) \"Hi $Who\" } | Out-Null; $s = Get-PSUScript -Name desk.ps1");
            Run(shell, "New-PSUHotkey -Script $s -ModifierKeys Ctrl -Keys F1 -Who Ann | Out-Null; New-PSUFileAssociation -Script $s -Extension .abc -Who Bo | Out-Null");
            Run(shell, "New-PSUSystemEvent -Name ev1 -Script $s -Type Create -Condition x -Who Cy | Out-Null");
            Assert.Equal(new object[] { "ev1" }, Run(shell, "Get-PSUSystemEvent | ForEach-Object Name"));
            Run(shell, "Get-PSUSystemEvent | Remove-PSUSystemEvent");
            Assert.Empty(Run(shell, "Get-PSUSystemEvent"));
            Assert.Equal(new object[] { "myp" }, Run(shell, "(New-PSUProtocolHandler -Script $s -Protocol myp).Protocol"));

            var folder = Path.Combine(server.Repository, ".universal");
            var files = new[] { Path.Combine(folder, "hotkeys.ps1"), Path.Combine(folder, "fileAssociations.ps1") };
            Assert.All(await server.App.Services.GetRequiredService<IUniversalConfigurationService>().ProcessFilesAndGetStatusAsync(files), result => Assert.True(result.Success, result.Error));

            var database = server.App.Services.GetRequiredService<IDatabase>();
            Assert.Contains("Ann", Assert.Single(Assert.Single(database.HotKeys.ToArray()).Parameters).Value);
            Assert.Contains("Bo", Assert.Single(Assert.Single(await database.GetTable<FileAssociation>().GetAsync()).Parameters).Value);
        }
    }
}
