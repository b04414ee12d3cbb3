using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Models.Workflows;
using Xunit;
using static Universal.Tests.Module.LiveModuleTests;

namespace Universal.Tests.Module;

/// <summary>
/// The settings and server cmdlets of the Universal module against the started server: settings,
/// server information, stats and cache; logging targets, translations and the login page; the
/// file watcher; the settings' groom pass; and the configuration runspace's own services.
/// </summary>
public class LiveModuleSettingsTests
{
    [Fact]
    public async Task SettingsAreChangedAndTheServerInformationStatsAndCacheAreReached()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "Set-PSUSetting -GroomDays 7 -DarkTheme | Out-Null");
            Assert.Equal(7, Run(shell, "(Get-PSUSetting).GroomDays").Single());
            Assert.Contains("-GroomDays 7", File.ReadAllText(Path.Combine(server.Repository, ".universal", "settings.ps1")));

            Assert.NotNull(Assert.IsType<ServerInformation>(Run(shell, "Get-PSUInformation").Single()).Version);
            Assert.False(Assert.IsType<Stats>(Run(shell, "Get-PSUStats").Single()).Licensed);

            Run(shell, "Set-PSUCache -Key colour -Value blue; Remove-PSUCache -Key colour; Send-PSUNotification -Title Hello; Sync-PSUConfiguration");
        }
    }

    [Fact]
    public async Task ATranslationAndTheLoginPageAreStoredAndALoggingTargetNeedsALicence()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            var translation = Assert.IsType<Translation>(Run(shell, "New-PSUTranslation -LanguageId DE -Name German -Strings @{ Hello = 'Hallo' }").Single());
            Assert.Equal("Hallo", translation.Strings["Hello"]);

            var page = Assert.IsType<LoginPage>(Run(shell, "New-PSULoginPage -Title Welcome -Links (New-PSULoginPageLink -Text Help -Url https://help)").Single());
            Assert.Equal("Welcome", page.Title);
            Assert.Contains("New-PSULoginPageLink -Text 'Help'", File.ReadAllText(Path.Combine(server.Repository, ".universal", "loginPage.ps1")));

            var refused = Assert.Throws<InvalidOperationException>(() => Run(shell, "New-PSULoggingTarget -Type File -Properties @{ path = 'x.log' }"));
            Assert.Contains("LicenseRequired", refused.Message);
        }
    }

    [Fact]
    public async Task ASuspendedFileWatcherReadsNoChangeUntilResumed()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            var tags = Path.Combine(server.Repository, ".universal", "tags.ps1");
            Run(shell, "Suspend-PSUFileWatcher");
            File.WriteAllText(tags, "New-PSUTag -Name unseen\n");
            await Task.Delay(2000);
            Assert.Empty(Run(shell, "Get-PSUTag | ForEach-Object Name"));

            Run(shell, "Resume-PSUFileWatcher");
            File.WriteAllText(tags, "New-PSUTag -Name seen\n");
            var names = new List<object>();
            for (var i = 0; i < 40 && names.Count == 0; i++, await Task.Delay(250))
                names = Run(shell, "Get-PSUTag | ForEach-Object Name");
            Assert.Equal(new object[] { "seen" }, names);
        }
    }

    [Fact]
    public async Task TheGroomPassRemovesOldAndAbandonedJobsByTheSettings()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "Set-PSUSetting -GroomDays 10 -AbandonedJobGroomDays 3 | Out-Null");
            var jobs = server.App.Services.GetRequiredService<IDatabase>().GetTable<Job>();
            foreach (var (name, status, days) in new[] { ("old.ps1", JobStatus.Completed, 20), ("stuck.ps1", JobStatus.Running, 5), ("recent.ps1", JobStatus.Completed, 5), ("running.ps1", JobStatus.Running, 1) })
                await jobs.InsertAsync(new Job { ScriptFullPath = name, Status = status, CreatedTime = DateTime.UtcNow.AddDays(-days) });

            using (var scope = server.App.Services.CreateScope())
                await scope.ServiceProvider.GetRequiredService<IGroomService>().Groom();

            Assert.Equal(new[] { "recent.ps1", "running.ps1" }, jobs.Get().Select(m => m.ScriptFullPath).OrderBy(m => m).ToArray());
        }
    }

    [Fact]
    public async Task AWorkflowsFileBuildsItsActivitiesWithTheServersServices()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "New-PSUScript -Name step.ps1 -ScriptBlock { 'Step' } | Out-Null");
            File.WriteAllText(Path.Combine(server.Repository, ".universal", "workflows.ps1"), "New-PSUWorkflow -Name Filed -Definition { New-PSUWorkflowActivity -Type Script -ScriptFullPath step.ps1 }\n");
            Run(shell, "Sync-PSUConfiguration");

            var workflow = server.App.Services.GetRequiredService<IDatabase>().GetTable<Workflow>().Get().Single(m => m.Name == "Filed");
            Assert.Contains("step.ps1", workflow.Definition);
        }
    }
}
