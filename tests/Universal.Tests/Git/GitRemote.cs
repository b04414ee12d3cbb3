using LibGit2Sharp;

namespace Universal.Tests.Git;

/// <summary>
/// A bare repository in a temporary folder as the server's remote (branch main), with a working
/// clone of the test's own to commit and push through.
/// </summary>
internal sealed class GitRemote : IDisposable
{
    private static readonly Signature Tester = new("Tester", "tester@example.org", DateTimeOffset.Now);

    public GitRemote(IDictionary<string, string> files)
    {
        Folder = Directory.CreateTempSubdirectory("psu-git-").FullName;
        File.WriteAllText(Path.Combine(Repository.Init(Url, true), "HEAD"), "ref: refs/heads/main\n");
        File.WriteAllText(Path.Combine(Repository.Init(Work), "HEAD"), "ref: refs/heads/main\n");
        using var work = new Repository(Work);
        work.Network.Remotes.Add("origin", Url);
        Commit(files, "Seed");
    }

    public string Folder { get; }
    public string Url => Path.Combine(Folder, "remote.git");
    private string Work => Path.Combine(Folder, "work");

    /// <summary>
    /// The server's settings for this remote: the appsettings.json git keys.
    /// </summary>
    public string[] Settings(params string[] more) => new[] { $"--Data:GitRemote={Url}", "--Data:GitBranch=main" }.Concat(more).ToArray();

    public string TipSha => Tip(m => m.Sha);

    public string TipAuthor => Tip(m => m.Author.Name);

    /// <summary>
    /// Writes the files in the working clone, commits them and pushes main, after taking what the
    /// remote has.
    /// </summary>
    public void Commit(IDictionary<string, string> files, string message)
    {
        using var work = new Repository(Work);
        if (work.Head.Tip is not null)
        {
            Commands.Pull(work, Tester, new PullOptions());
        }

        foreach (var file in files)
        {
            var path = Path.Combine(Work, file.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, file.Value);
        }

        Commands.Stage(work, "*");
        work.Commit(message, Tester, Tester);
        work.Network.Push(work.Network.Remotes["origin"], "refs/heads/main:refs/heads/main");
        if (work.Head.TrackedBranch is null)
        {
            work.Branches.Update(work.Head, m => m.Remote = "origin", m => m.UpstreamBranch = "refs/heads/main");
        }
    }

    private T Tip<T>(Func<LibGit2Sharp.Commit, T> read)
    {
        using var remote = new Repository(Url);
        return read(remote.Branches["main"].Tip);
    }

    /// <summary>
    /// The file as main has it on the remote, or null.
    /// </summary>
    public string Read(string path)
    {
        using var remote = new Repository(Url);
        return (remote.Branches["main"].Tip[path]?.Target as Blob)?.GetContentText();
    }

    public void Dispose()
    {
        foreach (var file in Directory.EnumerateFiles(Folder, "*", SearchOption.AllDirectories))
        {
            File.SetAttributes(file, FileAttributes.Normal);
        }

        Directory.Delete(Folder, true);
    }

    /// <summary>
    /// Waits up to 30 seconds for the condition.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 300 && !condition(); i++)
        {
            await Task.Delay(100);
        }

        Xunit.Assert.True(condition());
    }
}
