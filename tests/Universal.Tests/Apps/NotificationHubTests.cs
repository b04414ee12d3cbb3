using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Universal.Server.Apps;
using Universal.Tests.Apis;
using Xunit;

namespace Universal.Tests.Apps;

/// <summary>
/// The admin console's notification hub: a notification sent with Send-PSUNotification reaches
/// a signed-in SignalR client as "sendNotification".
/// </summary>
public class NotificationHubTests
{
    [Fact]
    public async Task SendPSUNotificationReachesTheHubsClients()
    {
        await using var server = await ApiServer.StartAsync();
        var token = server.GrantToken("admin", "Administrator");
        var url = server.App.Urls.Single();

        await using var connection = new HubConnectionBuilder()
            .WithUrl(url + AppServices.NotificationHubPath, options => options.Headers["Authorization"] = "Bearer " + token)
            .Build();
        var received = new TaskCompletionSource<string>();
        connection.On<string>("sendNotification", notification => received.TrySetResult(notification));
        await connection.StartAsync();

        using var shell = PowerShell.Create(RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault2()));
        shell.Runspace.Open();
        shell.Runspace.SessionStateProxy.SetVariable("Url", url);
        shell.Runspace.SessionStateProxy.SetVariable("Token", token);
        shell.AddScript($"Import-Module '{typeof(UniversalAutomation.ConnectServerCommand).Assembly.Location}'; Connect-PSUServer -ComputerName $Url -AppToken $Token -Scope Runspace | Out-Null; Send-PSUNotification -Title 'Backup done' -Description 'All files copied' -Level Warning").Invoke();
        Assert.False(shell.HadErrors, string.Join(Environment.NewLine, shell.Streams.Error));

        var notification = JsonDocument.Parse(await received.Task.WaitAsync(TimeSpan.FromSeconds(30))).RootElement;
        Assert.Equal("Backup done", notification.GetProperty("Title").GetString());
        Assert.Equal("All files copied", notification.GetProperty("Description").GetString());
    }
}
