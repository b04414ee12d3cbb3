using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Universal.Tests.Configuration;
using Xunit;

namespace Universal.Tests.Plugins;

public class DesktopPluginTests
{
    [Fact]
    public async Task ADesktopClientReceivesTheHotKeysOfHotkeysPs1()
    {
        await using var server = await ConfigurationServer.StartAsync(new Dictionary<string, string>
        {
            [".universal/scripts.ps1"] = "New-PSUScript -Name 'hello.ps1' -Path 'hello.ps1'\n",
            [".universal/hotkeys.ps1"] = "New-PSUHotKey -Script 'hello.ps1' -ModifierKeys 'Ctrl' -Keys 'H'\n",
            ["hello.ps1"] = "'hello'"
        });

        var received = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var desktop = new HubConnectionBuilder().WithUrl(server.App.Urls.Single() + "/desktophub").Build();
        desktop.On<JsonElement>("hotkeyAdded", hotKey => received.TrySetResult(hotKey));
        await desktop.StartAsync();

        var added = await received.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("hello.ps1", added.GetProperty("script").GetString());
    }
}
