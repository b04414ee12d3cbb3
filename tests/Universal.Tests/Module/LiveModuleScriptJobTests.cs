using PowerShellUniversal;
using Xunit;
using static Universal.Tests.Module.LiveModuleTests;

namespace Universal.Tests.Module;

/// <summary>
/// The script and job cmdlets of the Universal module against the started server, in a runspace
/// connected with an app token: scripts, their tags and parameters, Invoke-PSUScript and the jobs
/// it starts.
/// </summary>
public class LiveModuleScriptJobTests
{
    [Fact]
    public async Task AScriptRunsWithItsParametersAndItsJobIsRead()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "New-PSUTag -Name nightly | Out-Null; New-PSUScript -Name greet.ps1 -ScriptBlock { param($Who, [int]$Times) \"Hi $Who\"; [pscustomobject]@{ Count = $Times } } | Out-Null");
            Run(shell, "Set-PSUScript -Script (Get-PSUScript -Name greet.ps1) -Description Greets | Out-Null; Add-PSUScriptTag -Script (Get-PSUScript -Name greet.ps1) -Tag (Get-PSUTag -Name nightly) | Out-Null");
            Assert.Equal("Greets", Run(shell, "(Get-PSUScript -Name greet.ps1).Description").Single());
            Assert.Equal(new object[] { "Who", "Times" }, Run(shell, "Get-PSUScriptParameter -Script (Get-PSUScript -Name greet.ps1) | ForEach-Object Name"));
            Assert.Equal(new object[] { "nightly" }, Run(shell, "Get-PSUScriptTag -Script (Get-PSUScript -Name greet.ps1) | ForEach-Object Name"));

            Assert.Equal(3, Run(shell, "(Invoke-PSUScript -Name greet.ps1 -Who Ann -Times 3 -Wait -WaitTimeout 60)[-1].Count").Single());
            Run(shell, "$job = Get-PSUJob -Script (Get-PSUScript -Name greet.ps1)");
            Assert.Equal(JobStatus.Completed, Run(shell, "$job.Status").Single());
            Assert.Contains("Hi Ann", Run(shell, "Get-PSUJobOutput -Job $job"));
            Assert.Equal(new object[] { "Who", "Times" }, Run(shell, "Get-PSUJobParameter -Job $job | ForEach-Object Name"));
            Run(shell, "Remove-PSUJobPipelineOutput -JobId $job.Id");
            Assert.Empty(Run(shell, "Get-PSUJobPipelineOutput -Job $job"));

            Run(shell, "Remove-PSUScriptTag -Script (Get-PSUScript -Name greet.ps1) -Tag (Get-PSUTag -Name nightly); Get-PSUScript -Name greet.ps1 | Remove-PSUScript -Confirm:$false");
            Assert.Empty(Run(shell, "Get-PSUScript"));
        }
    }

    [Fact]
    public async Task ADuplicateNameIsRefusedFoldersFilterAndJobsArchiveAndStartScripts()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "New-PSUFolder -Path tools -Type Script | Out-Null; New-PSUScript -Name tools/child.ps1 -ScriptBlock { param($Who) \"child $Who\" } | Out-Null; New-PSUScript -Name top.ps1 -ScriptBlock { 'top' } | Out-Null");
            var duplicate = Assert.Throws<InvalidOperationException>(() => Run(shell, "New-PSUScript -Name top.ps1 -ScriptBlock { 'again' }"));
            Assert.Contains("already exists", duplicate.Message);
            Assert.Equal(new object[] { "tools/child.ps1" }, Run(shell, "Get-PSUScript -Folder (Get-PSUFolder -Name tools) | ForEach-Object FullPath"));

            // A job starts another script by id with a parameter (the form DotSourceReplacer writes).
            Run(shell, "$id = (Get-PSUScript -Name tools/child.ps1).Id; New-PSUScript -Name parent.ps1 -ArchiveJobAfterCompletion -ScriptBlock ([scriptblock]::Create(\"Invoke-UAScript -Id $id -Who Kid -Wait\")) | Out-Null");
            Assert.Contains("child Kid", Run(shell, "Invoke-PSUScript -Name parent.ps1 -Wait -WaitTimeout 60"));
            Assert.Equal(new object[] { "tools/child.ps1" }, Run(shell, "Get-PSUJob | ForEach-Object ScriptFullPath"));
        }
    }
}
