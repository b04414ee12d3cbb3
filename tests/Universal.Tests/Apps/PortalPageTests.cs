using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using Universal.Tests.Apis;
using Xunit;

namespace Universal.Tests.Apps;

/// <summary>
/// A portal page made with New-PSUPortalPage over its XAML and script in the repository
/// (.universal/portal/pages/): /portal/pages/&lt;name&gt; runs the script in a portal worker and
/// shows the values it set in the page's text blocks; the built-in components are listed.
/// </summary>
public class PortalPageTests
{
    [Fact]
    public async Task APortalPageShowsItsScriptsOutput()
    {
        await using var server = await ApiServer.StartAsync(
            (".universal/portal/pages/Status.axaml", """<StackPanel xmlns="https://github.com/avaloniaui"><TextBlock Text="Status" /><TextBlock Text="{Binding Values[Greeting]}" /></StackPanel>"""),
            (".universal/portal/pages/Status.ps1", """function Initialize-PSUPage { $Variables['Greeting'] = "Ready: $(6 * 7) checks" }"""));

        using var shell = PowerShell.Create(RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault2()));
        shell.Runspace.Open();
        shell.Runspace.SessionStateProxy.SetVariable("Url", server.App.Urls.Single());
        shell.Runspace.SessionStateProxy.SetVariable("Token", server.GrantToken("admin", "Administrator"));
        shell.AddScript($"Import-Module '{typeof(UniversalAutomation.ConnectServerCommand).Assembly.Location}'; Connect-PSUServer -ComputerName $Url -AppToken $Token -Scope Runspace | Out-Null; New-PSUPortalPage -Name Status").Invoke();
        Assert.False(shell.HadErrors, string.Join(Environment.NewLine, shell.Streams.Error));

        using (var scope = server.App.Services.CreateScope())
        {
            var components = await scope.ServiceProvider.GetRequiredService<IModelService<PortalComponent>>().GetAll();
            Assert.Contains(components, m => m.Name == "Script Form");
        }

        using var response = await server.Client.GetAsync("/portal/pages/Status");
        var page = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, page);
        Assert.Contains("<p>Status</p>", page);
        Assert.Contains("<p>Ready: 42 checks</p>", page);
    }
}
