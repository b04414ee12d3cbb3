using Daldevel.PowerShellUniversal.Admin.V1;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using UniversalAutomation;
using McpServer = PowerShellUniversal.Models.Intelligence.McpServer;
using PortalPage = PowerShellUniversal.PortalPage;
using Role = PowerShellUniversal.Role;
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

    [Fact]
    public async Task TranslationsAreListedWithTheirLanguage()
    {
        await using var pages = await PagesServer.StartAsync();
        using (var scope = pages.Server.App.Services.CreateScope())
        {
            var services = scope.ServiceProvider;
            var identity = services.GetRequiredService<IDatabase>().Get<PowerShellUniversal.Identity>().First(m => m.Name == "admin");
            var result = await services.GetRequiredService<IUniversalConfigurationService>().WriteAndSyncAsync(
                new Translation { Name = "German", LanguageId = "de-DE", Strings = new() { ["Hello"] = "Hallo" } }, identity);
            Assert.True(result.Success, result.Error);
        }

        var html = await pages.GetAsync("/admin/platform/translations");
        Assert.Contains("German", html);
        Assert.Contains("de-DE", html);
    }

    [Fact]
    public async Task PersistenceSettingsAreListedWithWhereEachKindIsKept()
    {
        await using var pages = await PagesServer.StartAsync();
        using (var scope = pages.Server.App.Services.CreateScope())
        {
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            await database.InsertAsync(new PersistenceSetting { Type = typeof(Role).ToString(), FileSystem = true, Database = true });
            await database.InsertAsync(new PersistenceSetting { Type = typeof(Tag).ToString(), Database = true });
        }

        var html = await pages.GetAsync("/admin/settings/persistence");
        Assert.Matches(new System.Text.RegularExpressions.Regex("PowerShellUniversal.Role.*File system and database", System.Text.RegularExpressions.RegexOptions.Singleline), html);
        Assert.Matches(new System.Text.RegularExpressions.Regex("PowerShellUniversal.Tag.*Database only", System.Text.RegularExpressions.RegexOptions.Singleline), html);
    }

    [Fact]
    public async Task McpServersAreListedWithTheirUrlToolsAndRolesUnderTheAiTabs()
    {
        await using var pages = await PagesServer.StartAsync();
        using (var scope = pages.Server.App.Services.CreateScope())
        {
            var services = scope.ServiceProvider;
            var identity = services.GetRequiredService<IDatabase>().Get<PowerShellUniversal.Identity>().First(m => m.Name == "admin");
            var result = await services.GetRequiredService<IUniversalConfigurationService>().WriteAndSyncAsync(
                new McpServer { Name = "Ops", Description = "Operations tools", Url = "team/ops", Tools = ["Greet"], Authenticated = true, Roles = ["Operator"] }, identity);
            Assert.True(result.Success, result.Error);
        }

        var html = await pages.GetAsync("/admin/ai/mcp-servers");
        Assert.Contains("href=\"/admin/ai/agents\"", html);
        Assert.Matches(new System.Text.RegularExpressions.Regex("Ops.*Operations tools.*/api/v1/mcp/team/ops.*Greet.*Operator", System.Text.RegularExpressions.RegexOptions.Singleline), html);
    }

    [Fact]
    public async Task ThePortalPageCodeEditorShowsThePagesXamlFromItsFile()
    {
        await using var pages = await PagesServer.StartAsync();
        var folder = Path.Combine(pages.Server.Repository, ".universal", "portal", "pages");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "Status.axaml"), "<StackPanel xmlns=\"https://github.com/avaloniaui\"><TextBlock Text=\"{Binding Values[Greeting]}\" /></StackPanel>");
        File.WriteAllText(Path.Combine(folder, "Status.ps1"), "function Initialize-PSUPage { $Variables['Greeting'] = 'Ready' }");
        using (var scope = pages.Server.App.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IModelService<PortalPage>>().CreateAsync(
                new ModelOperationContext<PortalPage>(new PortalPage { Name = "Status", Description = "The state of the services", Type = PortalContentType.Avalonia }));
        }

        var html = await pages.GetAsync("/admin/portal/pages/status");
        Assert.Contains("The state of the services", html);
        Assert.Contains("<TextBlock Text=\"{Binding Values[Greeting]}\" />", html);
        Assert.Contains("Not found", await pages.GetAsync("/admin/portal/pages/Missing"));
    }

    private static string WebUtilityDecode(string html) => System.Net.WebUtility.HtmlDecode(html);
}
