using Daldevel.PowerShellUniversal.Admin.V1;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using Universal.Tests.Admin;
using UniversalAutomation;
using Xunit;
using Job = PowerShellUniversal.Job;
using PortalPage = PowerShellUniversal.PortalPage;
using ScriptModel = PowerShellUniversal.Script;

namespace Universal.Tests.Apps;

/// <summary>
/// A Blazor portal page made of a built-in widget: the "Script Table" placed for a script shows
/// the objects of the script's last run at /portal/pages/&lt;name&gt;.
/// </summary>
public class BlazorPortalPageTests
{
    [Fact]
    public async Task AScriptTableWidgetShowsTheScriptsLastRun()
    {
        await using var server = await AdminServer.StartAsync();
        long scriptId;
        using (var scope = server.App.Services.CreateScope())
        {
            scriptId = (await scope.ServiceProvider.GetRequiredService<IModelService<ScriptModel>>().CreateAsync(new ScriptModel
            {
                Name = "Inventory.ps1",
                FullPath = "Inventory.ps1",
                Content = "[pscustomobject]@{ Host = 'web1'; Disk = 20 + 22 }; [pscustomobject]@{ Host = 'db1'; Disk = 7 }"
            })).Id;
            await scope.ServiceProvider.GetRequiredService<IModelService<PortalPage>>().CreateAsync(new PortalPage
            {
                Name = "Inventory",
                Type = PortalContentType.Blazor,
                Component = [new PortalComponentInstance { Name = "Script Table", Properties = [new PortalComponentProperty { Name = "Script", Value = "Inventory.ps1" }] }]
            });
        }

        var automation = new AutomationService.AutomationServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator")));
        var run = await automation.RunScriptAsync(new RunScriptRequest { ScriptId = scriptId.ToString(), QuickRun = true });
        using (var scope = server.App.Services.CreateScope())
        {
            var job = scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<Job>().Get(long.Parse(run.JobId));
            Assert.Equal(JobStatus.Completed, (await scope.ServiceProvider.GetRequiredService<IJobService>().WaitJobAsync(job, 60)).Status);
        }

        using var http = new HttpClient { BaseAddress = new Uri(server.App.Urls.Single()) };
        using var response = await http.GetAsync("/portal/pages/Inventory");
        var page = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, page);
        Assert.Contains("<th>Host</th><th>Disk</th>", page);
        Assert.Contains("<td>web1</td><td>42</td>", page);
        Assert.Contains("<td>db1</td><td>7</td>", page);
    }
}
