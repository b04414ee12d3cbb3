using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using Universal.Tests.Configuration;
using UniversalAutomation;
using Xunit;

namespace Universal.Tests.Git;

public class GitSyncTests
{
    private const string Scripts = "New-PSUScript -Name 'hello.ps1' -Path 'hello.ps1'\n";

    private static readonly Dictionary<string, string> Seed = new()
    {
        [".universal/scripts.ps1"] = Scripts,
        ["hello.ps1"] = "'hello'"
    };

    [Fact]
    public async Task TheServerClonesAtStartPushesItsChangesAndPullsTheRemotesScripts()
    {
        using var remote = new GitRemote(Seed);
        await using var server = await ConfigurationServer.StartAsync(new Dictionary<string, string>(), remote.Settings());
        var database = server.App.Services.GetRequiredService<IDatabase>();
        var sync = server.App.Services.GetRequiredService<IGitSyncService>();
        await GitRemote.Until(() => database.Scripts.Get().Any(m => m.Name == "hello.ps1"));

        await server.App.Services.GetRequiredService<IModelService<Tag>>().CreateAsync(new Tag("weekly") { Color = "red" });
        await sync.Sync(force: true, throwOnFailure: true);
        Assert.Contains("New-PSUTag -Name 'weekly' -Color 'red'", remote.Read(".universal/tags.ps1"));

        remote.Commit(new Dictionary<string, string> { [".universal/scripts.ps1"] = Scripts + "New-PSUScript -Name 'world.ps1' -Path 'world.ps1'\n", ["world.ps1"] = "'world'" }, "World");
        await sync.Sync(force: true, throwOnFailure: true);
        await GitRemote.Until(() => database.Scripts.Get().Any(m => m.Name == "world.ps1"));
        Assert.Equal(remote.TipSha, server.App.Services.GetRequiredService<IGitService>().HeadSha);
    }

    [Fact]
    public async Task OneWayTakesTheRemoteBranchAndDropsLocalChanges()
    {
        using var remote = new GitRemote(Seed);
        await using var server = await ConfigurationServer.StartAsync(new Dictionary<string, string>(), remote.Settings("--Data:GitSyncBehavior=OneWay"));
        var git = server.App.Services.GetRequiredService<IGitService>();
        await GitRemote.Until(() => git.HeadSha == remote.TipSha);
        Assert.Equal(GitSyncBehavior.OneWay, server.App.Services.GetRequiredService<IGitSyncService>().Behavior);

        File.WriteAllText(Path.Combine(server.Repository, "local.ps1"), "'local'");
        remote.Commit(new Dictionary<string, string> { ["remote.ps1"] = "'remote'" }, "Remote");
        await server.App.Services.GetRequiredService<IGitSyncService>().Sync(force: true, throwOnFailure: true);

        Assert.True(File.Exists(Path.Combine(server.Repository, "remote.ps1")));
        Assert.False(File.Exists(Path.Combine(server.Repository, "local.ps1")));
        Assert.Null(remote.Read("local.ps1"));
    }

    [Fact]
    public async Task ManualModeCommitsOnlyWhenAnEditingSessionCompletes()
    {
        using var remote = new GitRemote(Seed);
        await using var server = await ConfigurationServer.StartAsync(new Dictionary<string, string>(), remote.Settings("--Data:GitMode=Manual"));
        var git = server.App.Services.GetRequiredService<IGitService>();
        var sync = server.App.Services.GetRequiredService<IGitSyncService>();
        await GitRemote.Until(() => git.HeadSha == remote.TipSha);

        Assert.NotNull(sync.StartEditing());
        File.WriteAllText(Path.Combine(server.Repository, "edit.ps1"), "'edit'");
        await sync.Sync(force: true, throwOnFailure: true);
        Assert.Null(remote.Read("edit.ps1"));

        var result = await sync.CompleteEditingAsync(new PowerShellUniversal.GitCommit { Message = "Edited in a session", Author = "Editor" });
        Assert.Equal(CompleteEditingStatus.Success, result.Status);
        Assert.False(sync.IsEditing());
        Assert.Equal("'edit'", remote.Read("edit.ps1"));
        Assert.Equal("Editor", remote.TipAuthor);
    }
}
