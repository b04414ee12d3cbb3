using PowerShellUniversal;
using Xunit;
using static Universal.Tests.Module.LiveModuleTests;

namespace Universal.Tests.Module;

/// <summary>
/// The schedule and trigger cmdlets of the Universal module against the started server, in a
/// runspace connected with an app token.
/// </summary>
public class LiveModuleScheduleTests
{
    [Fact]
    public async Task SchedulesAreCreatedInvokedSetAndRemovedAndAOneTimeScheduleIsRemovedToo()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "New-PSUScript -Name greet.ps1 -ScriptBlock { param($Who) \"Hi $Who\" } | Out-Null; $id = (New-PSUSchedule -Script greet.ps1 -Cron '0 5 * * *' -Name daily -Who Ann).Id");
            Assert.Equal(new object[] { "Who" }, Run(shell, "(Get-PSUSchedule -Name daily).Parameters | ForEach-Object Name"));
            Assert.Equal(new object[] { "daily" }, Run(shell, "Get-PSUScript -Name greet.ps1 | Get-PSUSchedule | ForEach-Object Name"));
            Assert.Equal(new object[] { "daily" }, Run(shell, "Get-PSUIdentity -Name admin | Get-PSUSchedule | ForEach-Object Name"));

            Run(shell, "Invoke-PSUSchedule -Name daily; $job = $null; foreach ($i in 1..60) { $job = Get-PSUJob | Select-Object -First 1; if ($job) { break }; Start-Sleep 1 }; $job | Wait-PSUJob -Timeout 60 | Out-Null");
            Assert.Contains("Hi Ann", Run(shell, "Get-PSUJobOutput -Job $job"));

            // -DelayMinute and -OneTime bind beside -Id and reach the schedule.
            Run(shell, "Set-PSUSchedule -Id $id -Paused -Continuous -DelayMinute 5");
            Assert.Equal(TimeSpan.FromMinutes(5), Run(shell, "(Get-PSUSchedule -Id $id).Delay").Single());
            Run(shell, "Set-PSUSchedule -Id $id -Continuous:$false -OneTime (Get-Date).AddHours(1)");
            Assert.NotNull(Run(shell, "(Get-PSUSchedule -Id $id).OneTime").Single());

            Run(shell, "Remove-PSUSchedule -Id $id -Confirm:$false");
            Assert.Empty(Run(shell, "Get-PSUSchedule"));
        }
    }

    [Fact]
    public async Task ASwitchGivenFalseInTheParametersTableStaysFalse()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "New-PSUScript -Name sw.ps1 -ScriptBlock { param([switch]$Sw) \"Sw=$Sw\" } | Out-Null; $id = (New-PSUSchedule -Script sw.ps1 -Cron '0 5 * * *' -Parameters @{ Sw = $false }).Id");
            Assert.Contains("<B>false</B>", (string)Run(shell, "(Get-PSUSchedule -Id $id).Parameters.Value").Single());
            Run(shell, "Set-PSUSchedule -Id $id -Parameters @{ Sw = $true }; Set-PSUSchedule -Id $id -Parameters @{ Sw = $false }");
            Assert.Contains("<B>false</B>", (string)Run(shell, "(Get-PSUSchedule -Id $id).Parameters.Value").Single());
        }
    }

    [Fact]
    public async Task AScheduleForAWorkflowThatDoesNotExistIsRefused()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            var error = Assert.Throws<InvalidOperationException>(() => Run(shell, "New-PSUSchedule -Workflow ([PowerShellUniversal.Models.Workflows.Workflow]@{ Name = 'Missing' }) -Cron '0 5 * * *' -Name nightly"));
            Assert.Contains("Workflow 'Missing' not found", error.Message);
            Assert.Empty(Run(shell, "Get-PSUSchedule"));
        }
    }

    [Fact]
    public async Task AScheduleParameterThatIsAnEnumIsWrittenToSchedulesPs1ByName()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "New-PSUScript -Name day.ps1 -ScriptBlock { param($Day) $Day } | Out-Null; New-PSUSchedule -Script day.ps1 -Cron '0 3 * * *' -Parameters @{ Day = [System.DayOfWeek]::Monday } | Out-Null");
            Assert.Contains("'Day' = 'Monday'", await File.ReadAllTextAsync(Path.Combine(server.Repository, ".universal", "schedules.ps1")));
        }
    }

    [Fact]
    public async Task TriggersAreCreatedWrittenToTriggersPs1SetAndRemovedAndAConfigurationScriptOnlyOutputsThem()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "New-PSUScript -Name on.ps1 -ScriptBlock { param($Note) $Note } | Out-Null; $id = (New-PSUTrigger -Name done -EventType JobCompleted -TriggerScript on.ps1 -Parameters @{ Note = 'x' }).Id");
            Assert.Equal(EventType.JobCompleted, Run(shell, "(Get-PSUTrigger -Name done).EventType").Single());
            var triggersFile = await File.ReadAllTextAsync(Path.Combine(server.Repository, ".universal", "triggers.ps1"));
            Assert.Contains("New-PSUTrigger -Name 'done'", triggersFile);
            Assert.Contains("-Parameters @{", triggersFile);

            // A changed parameter value updates its row instead of adding a second one.
            Run(shell, "Set-PSUTrigger -Id $id -EventType JobFailed -Parameters @{ Note = 'y' }");
            var value = Assert.Single(Run(shell, "(Get-PSUTrigger -Id $id).Parameters | ForEach-Object Value"));
            Assert.Contains("y", (string)value);

            Run(shell, "Get-PSUTrigger -Id $id | Remove-PSUTrigger");
            Assert.Empty(Run(shell, "Get-PSUTrigger"));

            Assert.IsType<Trigger>(Run(shell, "$PSUConfiguration = $true; New-PSUTrigger -Name cfg -TriggerScript on.ps1; $PSUConfiguration = $false").Single());
            Assert.Empty(Run(shell, "Get-PSUTrigger"));
        }
    }
}
