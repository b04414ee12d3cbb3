using LibGit2Sharp;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using UniversalAutomation;
using Xunit;
using static Universal.Tests.Module.LiveModuleTests;

namespace Universal.Tests.Module;

/// <summary>
/// More cmdlet groups of the Universal module against the started server, each in a runspace
/// connected with an app token: folders, stats, computers, schedule edits, script history,
/// variables, environments and jobs.
/// </summary>
public class LiveModuleGroupTests
{
    [Fact]
    public async Task FoldersAreMadeOnDiskAndListedUnderTheirParent()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Directory.CreateDirectory(Path.Combine(server.Repository, "ondisk"));
            Run(shell, "New-PSUFolder -Path reports -Type Script | Out-Null; New-PSUFolder -Path reports/daily | Out-Null");

            Assert.True(Directory.Exists(Path.Combine(server.Repository, "reports", "daily")));
            Assert.Equal(new object[] { "reports/daily" }, Run(shell, "Get-PSUFolder -Parent (Get-PSUFolder -Name reports) | ForEach-Object Path"));
            Assert.Contains("ondisk", Run(shell, "Get-PSUFolder | ForEach-Object Path"));
            Assert.Throws<InvalidOperationException>(() => Run(shell, "New-PSUFolder -Path ../outside"));
            Assert.False(Directory.Exists(Path.Combine(server.Folder, "outside")));
        }
    }

    [Fact]
    public async Task StatsCountTodaysJobsAndReportNoLicence()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            var jobs = server.App.Services.GetRequiredService<IDatabase>().GetTable<Job>();
            await jobs.InsertAsync(new Job { ScriptFullPath = "a.ps1", Status = JobStatus.Failed, CreatedTime = DateTime.UtcNow });
            await jobs.InsertAsync(new Job { ScriptFullPath = "a.ps1", Status = JobStatus.Completed, CreatedTime = DateTime.UtcNow.AddDays(-2) });

            var stats = Assert.IsType<Stats>(Run(shell, "Get-PSUStats").Single());
            Assert.Equal(1, stats.JobsRunToday);
            Assert.Equal(1, stats.JobsFailedToday);
            Assert.False(stats.Licensed);
            Assert.True(stats.Uptime > DateTime.UtcNow.AddHours(-1) && stats.Uptime <= DateTime.UtcNow);
        }
    }

    [Fact]
    public async Task ComputersAreSetToMaintenanceAndTagged()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "$c = Get-PSUComputer | Select-Object -First 1; Set-PSUComputer -Computer $c -Maintenance $true; Add-PSUComputerTag -Computer $c -Name env -Value prod | Out-Null");

            var computer = Assert.IsType<Computer>(Run(shell, "Get-PSUComputer -Id $c.Id").Single());
            Assert.True(computer.Maintenance);
            Assert.Equal("prod", Assert.Single(computer.Tags).Value);
        }
    }

    [Fact]
    public async Task AScheduleEditedRemotelyIsWrittenSoItReadsBackUnchanged()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "New-PSUScript -Name greet.ps1 -ScriptBlock { param($Who) \"Hi $Who\" } | Out-Null; New-PSUSchedule -Script (Get-PSUScript -Name greet.ps1) -Cron '0 * * * *' -Name greet -Who Ann | Out-Null");
            Run(shell, "Set-PSUSchedule -Schedule (Get-PSUSchedule -Name greet) -Cron '5 * * * *' | Out-Null");
            Assert.Equal("5 * * * *", Run(shell, "(Get-PSUSchedule -Name greet).Cron").Single());

            var configuration = server.App.Services.GetRequiredService<IUniversalConfigurationService>();
            var file = Path.Combine(server.Repository, ".universal", "schedules.ps1");
            Assert.All(await configuration.ProcessFilesAndGetStatusAsync(new[] { file }), result => Assert.True(result.Success, result.Error));
            await configuration.ProcessFilesAndGetStatusAsync(new[] { file });
            Assert.Equal(new object[] { "Who" }, Run(shell, "(Get-PSUSchedule -Name greet).Parameters | ForEach-Object Name"));
        }
    }

    [Fact]
    public async Task AParameterValueChangedInSchedulesPs1UpdatesItsRow()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "New-PSUScript -Name greet.ps1 -ScriptBlock { param($Who) \"Hi $Who\" } | Out-Null; New-PSUSchedule -Script (Get-PSUScript -Name greet.ps1) -Cron '0 * * * *' -Name greet -Who Ann | Out-Null");
            var file = Path.Combine(server.Repository, ".universal", "schedules.ps1");
            await File.WriteAllTextAsync(file, (await File.ReadAllTextAsync(file)).Replace("Ann", "Bob"));
            var configuration = server.App.Services.GetRequiredService<IUniversalConfigurationService>();
            Assert.All(await configuration.ProcessFilesAndGetStatusAsync(new[] { file }), result => Assert.True(result.Success, result.Error));

            var parameter = Assert.Single(await server.App.Services.GetRequiredService<IDatabase>().GetTable<ScheduleParameter>().GetAsync());
            Assert.Contains("Bob", parameter.Value);
        }
    }

    [Fact]
    public async Task ScriptHistoryListsTheCommitsOfTheScriptsFile()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "New-PSUScript -Name hello.ps1 -ScriptBlock { 'Hello' } | Out-Null");
            Assert.Empty(Run(shell, "Get-PSUScriptHistory -Script (Get-PSUScript -Name hello.ps1)"));

            Repository.Init(server.Repository);
            using (var repository = new Repository(server.Repository))
            {
                Commands.Stage(repository, "hello.ps1");
                var signature = new Signature("ann", "ann@example.com", DateTimeOffset.Now);
                repository.Commit("Add hello", signature, signature);
            }

            var history = Assert.IsType<ScriptHistory>(Run(shell, "Get-PSUScriptHistory -Script (Get-PSUScript -Name hello.ps1)").Single());
            Assert.Equal("ann", history.Author);
            Assert.Contains("'Hello'", history.Content);
        }
    }

    [Fact]
    public async Task VariablesAreCreatedChangedAndRemoved()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "New-PSUVariable -Name Limit -Value 1 | Out-Null; Set-PSUVariable -Variable (Get-PSUVariable -Name Limit) -Value 2 | Out-Null");
            Assert.Equal(2, Run(shell, "Get-PSUVariable -Name Limit -ValueOnly").Single());
            Run(shell, "$c = [pscredential]::new('ann', (ConvertTo-SecureString 'pw' -AsPlainText -Force)); New-PSUVariable -Name Login -Value $c | Out-Null; Set-PSUVariable -Variable (Get-PSUVariable -Name Login) -Value 'plain' | Out-Null");
            Assert.Equal("PSObject", Run(shell, "(Get-PSUVariable -Name Login).Type").Single());

            Run(shell, "Get-PSUVariable -Name Limit | Remove-PSUVariable -Confirm:$false");
            Assert.DoesNotContain("Limit", Run(shell, "Get-PSUVariable | ForEach-Object Name"));
        }
    }

    [Fact]
    public async Task EnvironmentsAreCreatedChangedAndRemoved()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "New-PSUEnvironment -Name Quiet -Path pwsh | Out-Null; Set-PSUEnvironment -Environment (Get-PSUEnvironment | Where-Object Name -eq Quiet) -Arguments '-NoProfile' | Out-Null");
            Assert.Equal("-NoProfile", Run(shell, "(Get-PSUEnvironment | Where-Object Name -eq Quiet).Arguments").Single());

            Run(shell, "Get-PSUEnvironment | Where-Object Name -eq Quiet | Remove-PSUEnvironment");
            Assert.DoesNotContain("Quiet", Run(shell, "Get-PSUEnvironment | ForEach-Object Name"));
        }
    }

    [Fact]
    public async Task AJobRunFromAScheduleIsWaitedForAndItsOutputRead()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "New-PSUScript -Name greet.ps1 -ScriptBlock { param($Who) \"Hi $Who\"; [pscustomobject]@{ Count = 3 } } | Out-Null");
            Run(shell, "New-PSUSchedule -Script (Get-PSUScript -Name greet.ps1) -OneTime (Get-Date).AddHours(1) -Name once -Who Bo | Out-Null; Invoke-PSUSchedule -Name once");
            Run(shell, "$job = $null; foreach ($i in 1..60) { $job = Get-PSUJob | Where-Object ScriptFullPath -eq greet.ps1 | Select-Object -First 1; if ($job) { break }; Start-Sleep 1 }; $job | Wait-PSUJob -Timeout 60 | Out-Null");

            Assert.Equal(JobStatus.Completed, Run(shell, "(Get-PSUJob -Id $job.Id).Status").Single());
            Assert.Contains("Hi Bo", Run(shell, "Get-PSUJobOutput -Job $job"));
            Assert.Equal(3, Run(shell, "(Get-PSUJobPipelineOutput -Job $job)[-1].Count").Single());
            Assert.Equal(new object[] { "Who" }, Run(shell, "Get-PSUJobParameter -Job $job | ForEach-Object Name"));
        }
    }

    [Fact]
    public async Task AWorkflowOfAScriptActivityRunsTheScriptWithItsParameter()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "New-PSUScript -Name step.ps1 -ScriptBlock { param($Who) \"Step for $Who\" } | Out-Null");
            Run(shell, "New-PSUWorkflow -Name Flow -Definition { New-PSUWorkflowActivity -Type Script -ScriptFullPath step.ps1 -Parameters @{ Who = 'Zed' } } | Out-Null; Invoke-PSUWorkflow -Name Flow -Wait -WaitTimeout 60 | Out-Null");

            Assert.Equal(new object[] { "Completed", "Completed" }, Run(shell, "Get-PSUJob | ForEach-Object { $_.Status.ToString() }"));
            Assert.Contains("Step for Zed", Run(shell, "Get-PSUJobOutput -Job (Get-PSUJob | Where-Object ScriptFullPath -eq step.ps1)"));
            Assert.Throws<InvalidOperationException>(() => Run(shell, "New-PSUWorkflowActivity -Type NoSuchActivity"));
        }
    }
}
