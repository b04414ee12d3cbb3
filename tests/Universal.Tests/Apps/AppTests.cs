using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using PowerShellUniversal;
using Universal.Tests.Apis;
using Xunit;

namespace Universal.Tests.Apps;

/// <summary>
/// Apps as a user runs them: an app of dashboards.ps1 is started at the server's start in a host
/// in --dashboard mode, its base URL shows what its page's script returns, and Stop-PSUApp
/// (the module through the server's gRPC service) takes it off its URL.
/// </summary>
public class AppTests
{
    private const string AppScript = """
        New-UDApp -Title 'Hello App' -Pages @(
            New-UDPage -Name 'Home' -Content { New-UDTypography -Text "Hello from the app $(20 + 22)" }
        )
        """;

    [Fact]
    public async Task AnAppIsServedAtItsBaseUrlAndStopTakesItOff()
    {
        await using var server = await ApiServer.StartAsync(
            (".universal/dashboards.ps1", "New-PSUApp -Name 'Hello' -BaseUrl '/hello' -FilePath 'dashboards/Hello/Hello.ps1'"),
            ("dashboards/Hello/Hello.ps1", AppScript));

        var page = await WaitForAsync(server.Client, "/hello", HttpStatusCode.OK);
        Assert.Contains("<h1>Hello App</h1>", page);
        Assert.Contains("<p>Hello from the app 42</p>", page);

        using var shell = PowerShell.Create(RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault2()));
        shell.Runspace.Open();
        shell.Runspace.SessionStateProxy.SetVariable("Url", server.App.Urls.Single());
        shell.Runspace.SessionStateProxy.SetVariable("Token", server.GrantToken("admin", "Administrator"));
        shell.AddScript($"Import-Module '{typeof(UniversalAutomation.ConnectServerCommand).Assembly.Location}'; Connect-PSUServer -ComputerName $Url -AppToken $Token -Scope Runspace | Out-Null; Get-PSUApp -Name Hello; Stop-PSUApp -Name Hello");
        var running = shell.Invoke().Select(m => m.BaseObject).OfType<Dashboard>().Single();
        Assert.False(shell.HadErrors, string.Join(Environment.NewLine, shell.Streams.Error));
        Assert.Equal(DashboardStatus.Started, running.Status);
        Assert.NotEqual(0, running.ProcessId);

        await WaitForAsync(server.Client, "/hello", HttpStatusCode.NotFound);
    }

    private static async Task<string> WaitForAsync(HttpClient client, string url, HttpStatusCode status)
    {
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (true)
        {
            using var response = await client.GetAsync(url);
            if (response.StatusCode == status)
                return await response.Content.ReadAsStringAsync();
            Assert.True(DateTime.UtcNow < deadline, $"{url} answered {response.StatusCode}, not {status}.");
            await Task.Delay(500);
        }
    }
}
