using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Universal.Tests.Admin;
using Xunit;

namespace Universal.Tests.Git;

public class AdminGitServiceTests
{
    [Fact]
    public async Task TheConsoleSeesTheClonedRemoteAndDeploymentsAreRefusedUnlicensed()
    {
        using var remote = new GitRemote(new Dictionary<string, string> { ["hello.ps1"] = "'hello'" });
        await using var server = await AdminServer.StartAsync(remote.Settings());
        var git = new GitAdministrationService.GitAdministrationServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator")));
        await GitRemote.Until(() => File.Exists(Path.Combine(server.Repository, "hello.ps1")));

        var overview = await git.GetOverviewAsync(new GitRequest());
        Assert.Equal((true, remote.Url, "main"), (overview.Enabled, overview.Remote, overview.Branch));
        var commits = await git.ListCommitsAsync(new ListGitCommitsRequest());
        Assert.Contains(commits.Items, commit => commit.Message.Trim() == "Seed");

        Assert.False((await git.GetOptionsAsync(new GitRequest())).Licensed);
        var refused = await Assert.ThrowsAsync<RpcException>(async () => await git.ListDeploymentsAsync(new GitRequest()));
        Assert.Equal((StatusCode.FailedPrecondition, "LicenseRequired"), (refused.StatusCode, refused.Status.Detail));
    }

    [Fact]
    public async Task AMissingGitIgnoreReadsAsEmptyContent()
    {
        await using var server = await AdminServer.StartAsync();
        var git = new GitAdministrationService.GitAdministrationServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator")));

        Assert.Equal("", (await git.GetGitIgnoreAsync(new GitRequest())).Content);
        File.WriteAllText(Path.Combine(server.Repository, ".gitignore"), "*.log\n");
        Assert.Equal("*.log\n", (await git.GetGitIgnoreAsync(new GitRequest())).Content);
    }

    [Fact]
    public async Task TheConsoleListsOnlyTheSchedulesOfTheComputersBranch()
    {
        using var remote = new GitRemote(new Dictionary<string, string>
        {
            [".universal/scripts.ps1"] = "New-PSUScript -Name 'hello.ps1' -Path 'hello.ps1'\n",
            [".universal/schedules.ps1"] = "New-PSUSchedule -Script 'hello.ps1' -Cron '0 * * * *' -Name 'everywhere'\n"
                + "New-PSUSchedule -Script 'hello.ps1' -Cron '0 * * * *' -Name 'onDev' -AvailableInBranch 'dev'\n"
                + "New-PSUSchedule -Script 'hello.ps1' -Cron '0 * * * *' -Name 'onMain' -AvailableInBranch 'main'\n",
            ["hello.ps1"] = "'hello'"
        });
        await using var server = await AdminServer.StartAsync(remote.Settings());
        var automation = new AutomationService.AutomationServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator")));

        ListSchedulesResponse schedules = null!;
        await GitRemote.Until(() => (schedules = automation.ListSchedules(new ListSchedulesRequest())).Schedules.Count >= 2);
        Assert.Equal(new[] { "everywhere", "onMain" }, schedules.Schedules.Select(m => m.Resource.Name));
    }
}
