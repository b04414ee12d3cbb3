using Daldevel.PowerShellUniversal.Admin.V1;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using Universal.Tests.Admin;
using UniversalAutomation;
using Xunit;
using Identity = PowerShellUniversal.Identity;
using Job = PowerShellUniversal.Job;
using PortalPage = PowerShellUniversal.PortalPage;
using ScriptModel = PowerShellUniversal.Script;

namespace Universal.Tests.Apps;

/// <summary>
/// The built-in widgets of a Blazor portal page at /portal/pages/&lt;name&gt;: the charts drawn from the
/// output objects of their script's last run, and the form that runs its script for the signed-in user.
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

    [Fact]
    public async Task AScriptFormRunsTheScriptWithItsParametersForTheSignedInUser()
    {
        await using var server = await AdminServer.StartAsync();
        var (page, post) = await FormAsync(server, "Administrator");
        Assert.Contains("name=\"parameter.Name\"", page);

        var result = await post("World");
        Assert.Contains("<pre class=\"portal-script-output\">Hello World", result);
        Assert.Contains("<td>World</td><td>5</td>", result);
        using var scope = server.App.Services.CreateScope();
        var job = scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<Job>().Get().Single();
        Assert.Equal((JobSource.Portal, "user"), (job.Source, job.Identity.Name));
    }

    [Fact]
    public async Task AScriptFormRefusesAUserOutsideTheScriptsRoles()
    {
        await using var server = await AdminServer.StartAsync();
        var (_, post) = await FormAsync(server, "Reader");

        Assert.Contains("<p class=\"portal-script-error\">PermissionDenied</p>", await post("World"));
        using var scope = server.App.Services.CreateScope();
        Assert.Empty(scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<Job>().Get());
    }

    /// <summary>
    /// The page "Greet" of a Script Form for Greet.ps1 (role Administrator), as "user" in the given
    /// role, signed in by the sign-in form, sees it, and its post of a Name.
    /// </summary>
    static async Task<(string Page, Func<string, Task<string>> Post)> FormAsync(AdminServer server, string role)
    {
        using (var scope = server.App.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IModelService<ScriptModel>>().CreateAsync(new ScriptModel
            {
                Name = "Greet.ps1", FullPath = "Greet.ps1", Role = ["Administrator"],
                Content = "param([Parameter(Mandatory)][string]$Name) Write-Host \"Hello $Name\"; [pscustomobject]@{ Name = $Name; Length = $Name.Length }"
            });
            scope.ServiceProvider.GetRequiredService<IIdentityService>().CreateIdentity(new Identity { Name = "user", Roles = [role], CredentialVault = "Database", Password = "secret" });
            await scope.ServiceProvider.GetRequiredService<IModelService<PortalPage>>().CreateAsync(new PortalPage
            {
                Name = "Greet", Type = PortalContentType.Blazor, Component = [new PortalComponentInstance { Name = "Script Form", Properties = [Property("Script", "Greet.ps1")] }]
            });
        }

        var http = new HttpClient(new HttpClientHandler { CookieContainer = new System.Net.CookieContainer() }) { BaseAddress = new Uri(server.App.Urls.Single()) };
        (await http.PostAsync("/api/v1/signin/form", new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "user", ["password"] = "secret", ["returnUrl"] = "/portal" }))).Dispose();
        var page = await http.GetStringAsync("/portal/pages/Greet");
        var token = System.Text.RegularExpressions.Regex.Match(page, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;
        return (page, async name =>
        {
            using var response = await http.PostAsync("/portal/pages/Greet", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["__RequestVerificationToken"] = token, ["widget"] = "0", ["parameter.Name"] = name
            }));
            var result = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, result);
            return result;
        });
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
