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
/// The built-in chart widgets of a Blazor portal page at /portal/pages/&lt;name&gt;, drawn from the
/// output objects of their script's last run.
/// </summary>
public class PortalWidgetTests
{
    [Fact]
    public async Task AScriptLineChartDrawsOneLinePerSeries()
    {
        await using var server = await AdminServer.StartAsync();
        var page = await PageAfterRunAsync(server, "'Mon','Tue' | % { [pscustomobject]@{ Day = $_; Host = 'web1'; Load = 10 }; [pscustomobject]@{ Day = $_; Host = 'db1'; Load = 5 } }",
            new PortalComponentInstance { Name = "Script Line Chart", Properties = [Property("Script", "Load.ps1"), Property("XProperty", "Day"), Property("YProperty", "Load"), Property("Series", "Host"), Property("Title", "Load by day")] });
        Assert.Contains("<figcaption>Load by day</figcaption>", page);
        Assert.Contains("data-series=\"web1\"", page);
        Assert.Contains("data-series=\"db1\"", page);
        Assert.Contains("<title>web1 Tue: 10</title>", page);
        Assert.Contains("<title>db1 Mon: 5</title>", page);
    }

    [Fact]
    public async Task AScriptPieChartSumsTheValuesOfEachCategory()
    {
        await using var server = await AdminServer.StartAsync();
        var page = await PageAfterRunAsync(server, "[pscustomobject]@{ Kind = 'Disk'; Size = 30 }; [pscustomobject]@{ Kind = 'Disk'; Size = 12 }; [pscustomobject]@{ Kind = 'Memory'; Size = 8 }",
            new PortalComponentInstance { Name = "Script Pie Chart", Properties = [Property("Script", "Load.ps1"), Property("Category Property", "Kind"), Property("Value Property", "Size")] });
        Assert.Contains("<title>Disk: 42</title>", page);
        Assert.Contains("<title>Memory: 8</title>", page);
    }

    static PortalComponentProperty Property(string name, string value) => new() { Name = name, Value = value };

    /// <summary>The page "Load" of the one widget, after a finished run of its script Load.ps1.</summary>
    static async Task<string> PageAfterRunAsync(AdminServer server, string content, PortalComponentInstance widget)
    {
        long scriptId;
        using (var scope = server.App.Services.CreateScope())
        {
            scriptId = (await scope.ServiceProvider.GetRequiredService<IModelService<ScriptModel>>().CreateAsync(new ScriptModel { Name = "Load.ps1", FullPath = "Load.ps1", Content = content })).Id;
            await scope.ServiceProvider.GetRequiredService<IModelService<PortalPage>>().CreateAsync(new PortalPage { Name = "Load", Type = PortalContentType.Blazor, Component = [widget] });
        }

        var automation = new AutomationService.AutomationServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator")));
        var run = await automation.RunScriptAsync(new RunScriptRequest { ScriptId = scriptId.ToString(), QuickRun = true });
        using (var scope = server.App.Services.CreateScope())
        {
            var job = scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<Job>().Get(long.Parse(run.JobId));
            Assert.Equal(JobStatus.Completed, (await scope.ServiceProvider.GetRequiredService<IJobService>().WaitJobAsync(job, 60)).Status);
        }

        using var http = new HttpClient { BaseAddress = new Uri(server.App.Urls.Single()) };
        using var response = await http.GetAsync("/portal/pages/Load");
        var page = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, page);
        return page;
    }
}
