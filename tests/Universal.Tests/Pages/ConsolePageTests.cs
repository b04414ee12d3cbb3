using Daldevel.PowerShellUniversal.Admin.V1;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using UniversalAutomation;
using Xunit;

namespace Universal.Tests.Pages;

/// <summary>
/// Each page group of the classic console opened by the signed-in admin shows its stored data.
/// </summary>
public class ConsolePageTests
{
    [Fact]
    public async Task HealthMonitoringShowsTheActivityChartsAndRefusesAnonymousUsers()
    {
        await using var pages = await PagesServer.StartAsync();

        var html = await pages.GetAsync("/admin/health-monitoring");
        Assert.Contains("API requests", html);
        Assert.Contains("App sessions started", html);
        Assert.Contains("class=\"chart-column\"", html);

        using var anonymous = new HttpClient { BaseAddress = pages.Client.BaseAddress };
        var refused = WebUtilityDecode(await anonymous.GetStringAsync("/admin/health-monitoring"));
        Assert.Contains("You are not authorized to view this page.", refused);
        Assert.DoesNotContain("API requests", refused);
    }

    [Fact]
    public async Task MiddlewareIsListedAndItsPageShowsItsScript()
    {
        await using var pages = await PagesServer.StartAsync();
        long id;
        using (var scope = pages.Server.App.Services.CreateScope())
        {
            var services = scope.ServiceProvider;
            var identity = services.GetRequiredService<IDatabase>().Get<PowerShellUniversal.Identity>().First(m => m.Name == "admin");
            var result = await services.GetRequiredService<IUniversalConfigurationService>().WriteAndSyncAsync(
                new PowerShellMiddleware { Name = "CheckHeader", Type = MiddlewareType.Http, ScriptBlock = "param($Context, $Next, $HttpContext)\n\n$HttpContext.Request.Headers.ContainsKey('X-Test')\n& $Next" }, identity);
            Assert.True(result.Success, result.Error);
            id = services.GetRequiredService<IDatabase>().Get<PowerShellMiddleware>().Single(m => m.Name == "CheckHeader").Id;
        }

        Assert.Contains("CheckHeader", await pages.GetAsync("/admin/middleware"));
        var page = await pages.GetAsync($"/admin/middleware/{id}");
        Assert.Contains("$HttpContext.Request.Headers.ContainsKey('X-Test')", page);
    }

    [Fact]
    public async Task NotebooksAreListedAndTheEditorShowsTheNotebook()
    {
        await using var pages = await PagesServer.StartAsync();
        var notebooks = new NotebookService.NotebookServiceClient(pages.Server.Channel(await pages.Server.GrantTokenAsync("editor", "Administrator")));
        var saved = await notebooks.SaveNotebookAsync(new SaveNotebookRequest
        {
            Definition = new NotebookDefinition { Name = "Greeting", Description = "Says hello", Content = "# Greeting\n\n```powershell\n\"Hello\"\n```\n" }
        });

        var list = await pages.GetAsync("/admin/notebooks");
        Assert.Contains("Greeting", list);
        Assert.Contains("Says hello", list);
        var editor = await pages.GetAsync($"/admin/notebooks/{saved.Id}");
        Assert.Contains("```powershell", editor);
    }

    private static string WebUtilityDecode(string html) => System.Net.WebUtility.HtmlDecode(html);
}
