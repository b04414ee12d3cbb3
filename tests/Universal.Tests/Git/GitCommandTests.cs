using LibGit2Sharp;
using Universal.Tests.Cli;
using Xunit;

namespace Universal.Tests.Git;

public class GitCommandTests
{
    [Fact]
    public void PsuClonesPullsAndPushesABareRepository()
    {
        using var remote = new GitRemote(new Dictionary<string, string> { ["hello.ps1"] = "'hello'" });
        using var psu = new Psu();
        var clone = Path.Combine(psu.Folder, "clone");
        string[] Git(string command) => new[] { "git", command, "--url", remote.Url, "--path", clone, "--branch", "main" };

        Assert.Equal(0, psu.Run(Git("clone")).ExitCode);
        Assert.Equal("'hello'", File.ReadAllText(Path.Combine(clone, "hello.ps1")));

        remote.Commit(new Dictionary<string, string> { ["world.ps1"] = "'world'" }, "World");
        Assert.Equal(0, psu.Run(Git("pull")).ExitCode);
        Assert.Equal("'world'", File.ReadAllText(Path.Combine(clone, "world.ps1")));

        using (var repository = new Repository(clone))
        {
            File.WriteAllText(Path.Combine(clone, "cli.ps1"), "'cli'");
            Commands.Stage(repository, "*");
            var signature = new Signature("Cli", "cli@example.org", DateTimeOffset.Now);
            repository.Commit("From the clone", signature, signature);
        }

        Assert.Equal(0, psu.Run(Git("push")).ExitCode);
        Assert.Equal("'cli'", remote.Read("cli.ps1"));
    }
}
