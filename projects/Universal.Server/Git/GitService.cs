using System.Text;
using LibGit2Sharp;
using LibGit2Sharp.Handlers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Data;
using UniversalAutomation;
using ChangeType = PowerShellUniversal.ChangeType;
using FileStatus = PowerShellUniversal.FileStatus;
using GitCommit = PowerShellUniversal.GitCommit;
using Identity = PowerShellUniversal.Identity;
using SshKey = PowerShellUniversal.Models.SshKey;

namespace PowerShellUniversal.Git;

/// <summary>
/// The repository folder as a git repository (LibGit2Sharp), connected to the remote and branch of
/// the git settings of this computer. Paths are relative to the repository folder. Every operation
/// opens the repository anew and runs under one process-wide lock, as libgit2 repositories are not
/// shared between threads.
/// </summary>
[Service(typeof(IGitService), ServiceLifetime.Transient)]
public class GitService : IGitService
{
    private const string Origin = "origin";
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private readonly IDatabase _database;
    private readonly IConfiguration _configuration;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<GitService> _logger;

    public GitService(IDatabase database, IConfiguration configuration, IServiceProvider serviceProvider, ILogger<GitService> logger)
    {
        _database = database;
        _configuration = configuration;
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    /// <summary>
    /// The configuration service's repository folder; the command-line tool has none and names the
    /// folder with Data:RepositoryPath.
    /// </summary>
    public string RepositoryBasePath => _serviceProvider.GetService<IConfigurationService>()?.RepositoryDirectory
        ?? Path.GetFullPath(Environment.ExpandEnvironmentVariables(_configuration["Data:RepositoryPath"] ?? "Repository"));

    /// <summary>
    /// GitSettingsService needs the configuration and secret services, which the command-line tool
    /// does not register; there the one settings row the tool inserts is read directly.
    /// </summary>
    private IGitSettingsService SettingsService => _serviceProvider.GetService<IConfigurationService>() is null ? null : _serviceProvider.GetService<IGitSettingsService>();

    private GitSettings Settings => SettingsService is { } service ? service.GetSettingsForComputer() : _database.GetTable<GitSettings>().Get().FirstOrDefault();

    private static string BranchOf(GitSettings settings) => string.IsNullOrEmpty(settings?.Branch) ? "main" : settings.Branch;

    public string HeadSha => Exists() ? Run(repo => repo.Head.Tip?.Sha) : null;

    #region Repository

    public bool Exists() => Repository.IsValid(RepositoryBasePath);

    /// <summary>
    /// Makes the repository folder a repository of the settings' remote and branch. An empty folder
    /// becomes a clone; files already there are kept and differ from the remote as uncommitted
    /// changes, and files only the remote has are checked out. With force the folder is emptied
    /// and cloned again. Without a remote the repository is local.
    /// </summary>
    public Task InitializeAsync(bool force = false) => RunAsync(() =>
    {
        var settings = Settings;
        var path = RepositoryBasePath;
        if (force && Directory.Exists(path))
        {
            DeleteDirectory(path);
        }

        if (Repository.IsValid(path))
        {
            using var existing = new Repository(path);
            ConnectRemote(existing, settings);
            return;
        }

        Directory.CreateDirectory(path);
        var branch = BranchOf(settings);
        // HEAD names the configured branch before it has a commit, as "git init -b" makes it.
        File.WriteAllText(Path.Combine(Repository.Init(path), "HEAD"), $"ref: refs/heads/{branch}\n");
        using var repo = new Repository(path);
        if (string.IsNullOrEmpty(settings?.Remote))
        {
            return;
        }

        ConnectRemote(repo, settings);
        Commands.Fetch(repo, Origin, Array.Empty<string>(), FetchOptions(settings), null);
        var tracked = repo.Branches[$"{Origin}/{branch}"];
        if (tracked is null)
        {
            // An empty remote, or one without the branch: the first push creates it.
            return;
        }

        var local = repo.CreateBranch(branch, tracked.Tip);
        repo.Branches.Update(local, m => m.TrackedBranch = tracked.CanonicalName);
        repo.Reset(ResetMode.Mixed, tracked.Tip);
        var missing = repo.RetrieveStatus(new StatusOptions()).Where(m => m.State == LibGit2Sharp.FileStatus.DeletedFromWorkdir).Select(m => m.FilePath).ToArray();
        if (missing.Length > 0)
        {
            repo.CheckoutPaths(local.FriendlyName, missing, new CheckoutOptions { CheckoutModifiers = CheckoutModifiers.Force });
        }

        UpdateSubmodules(repo, settings);
        _logger.LogInformation("Repository {Path} cloned from {Remote} ({Branch}).", path, GitRemoteUrl.RemoveCredentials(settings.Remote), branch);
    });

    public async Task TestSettingsAsync(GitSettings settings, CancellationToken cancellationToken = default)
    {
        await Task.Run(() =>
        {
            var fetch = FetchOptions(settings);
            var references = Repository.ListRemoteReferences(settings.Remote, fetch.CredentialsProvider, fetch.ProxyOptions).ToList();
            if (references.Count > 0 && !string.IsNullOrEmpty(settings.Branch) && !references.Any(m => m.CanonicalName == $"refs/heads/{settings.Branch}"))
            {
                throw new InvalidOperationException($"The remote has no branch {settings.Branch}.");
            }
        }, cancellationToken);
    }

    public bool HasRemote() => Run(repo => repo.Network.Remotes[Origin] is not null);

    public void AddRemote(string name, string url) => Run(repo => repo.Network.Remotes.Add(name, url));

    /// <summary>
    /// Points origin at the remote of the settings.
    /// </summary>
    public void UpdateRemote() => Run(repo => ConnectRemote(repo, Settings));

    public async Task ChangeRemoteAsync()
    {
        UpdateRemote();
        await FetchAsync();
        await CheckoutBranch(BranchOf(Settings));
    }

    public bool IsOwnerOfRepository()
    {
        try
        {
            using var repo = new Repository(RepositoryBasePath);
            return true;
        }
        catch (LibGit2SharpException ex) when (ex.Message.Contains("owned", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
    }

    /// <summary>
    /// Marks the repository folder as safe for this user in the global git configuration, as
    /// "git config --global --add safe.directory" does.
    /// </summary>
    public Task TakeOwnershipAsync() => RunAsync(() =>
    {
        using var configuration = LibGit2Sharp.Configuration.BuildFrom(null);
        configuration.Add("safe.directory", RepositoryBasePath.Replace('\\', '/'), ConfigurationLevel.Global);
    });

    #endregion

    #region Remote

    public Task FetchAsync() => RunAsync(repo => Commands.Fetch(repo, Origin, Array.Empty<string>(), FetchOptions(Settings), null));

    /// <summary>
    /// Fetches and merges the tracked branch. A conflict leaves the repository merging, with the
    /// conflicts in the index (IsMerging, IsConflicted).
    /// </summary>
    public Task PullAsync() => RunAsync(repo =>
    {
        var settings = Settings;
        var branch = repo.Head;
        Commands.Fetch(repo, Origin, Array.Empty<string>(), FetchOptions(settings), null);
        var tracked = repo.Branches[$"{Origin}/{branch.FriendlyName}"];
        if (tracked is null)
        {
            return;
        }

        if (branch.Tip is null)
        {
            // A repository with no commit yet takes the remote branch as it is.
            var local = repo.CreateBranch(branch.FriendlyName, tracked.Tip);
            repo.Branches.Update(local, m => m.TrackedBranch = tracked.CanonicalName);
            repo.Reset(ResetMode.Hard, tracked.Tip);
            return;
        }

        if (branch.TrackedBranch is null)
        {
            repo.Branches.Update(branch, m => m.TrackedBranch = tracked.CanonicalName);
        }

        var result = repo.Merge(tracked, SignatureOf(null), new MergeOptions());
        if (result.Status == MergeStatus.Conflicts)
        {
            throw new LibGit2SharpException($"Merging {tracked.FriendlyName} left conflicts.");
        }

        UpdateSubmodules(repo, settings);
    });

    public Task PushAsync() => RunAsync(repo => Push(repo, false));

    public Task ForcePushAsync() => RunAsync(repo => Push(repo, true));

    /// <summary>
    /// True when the branch has commits the remote branch lacks.
    /// </summary>
    public bool IsPushRequired() => Run(repo =>
    {
        if (repo.Head.Tip is null || repo.Network.Remotes[Origin] is null)
        {
            return false;
        }

        return repo.Head.TrackedBranch?.Tip is null || (repo.Head.TrackingDetails.AheadBy ?? 0) > 0;
    });

    private void Push(Repository repo, bool force)
    {
        var branch = repo.Head;
        if (branch.Tip is null)
        {
            return;
        }

        var refspec = $"{(force ? "+" : string.Empty)}{branch.CanonicalName}:{branch.CanonicalName}";
        var settings = Settings;
        string rejected = null;
        var options = PushOptions(settings);
        options.OnPushStatusError = m => rejected = m.Message;
        repo.Network.Push(repo.Network.Remotes[Origin], refspec, options);
        if (rejected is not null)
        {
            throw new LibGit2SharpException($"The remote refused the push: {rejected}");
        }

        if (branch.TrackedBranch is null)
        {
            repo.Branches.Update(branch, m => m.Remote = Origin, m => m.UpstreamBranch = branch.CanonicalName);
        }
    }

    #endregion

    #region Branches

    public IEnumerable<GitBranch> GetBranches(bool includeRemotes = false) => Run(repo => repo.Branches
        .Where(m => includeRemotes || !m.IsRemote)
        .Select(m => new GitBranch { Name = m.FriendlyName, Remote = m.IsRemote ? m.RemoteName : m.TrackedBranch?.RemoteName, Sha = m.Tip?.Sha })
        .ToList());

    /// <summary>
    /// Creates the branch at the current commit and publishes it on the remote.
    /// </summary>
    public void CreateBranch(string branch) => Run(repo =>
    {
        var created = repo.CreateBranch(branch);
        if (repo.Network.Remotes[Origin] is not null)
        {
            repo.Network.Push(repo.Network.Remotes[Origin], $"{created.CanonicalName}:{created.CanonicalName}", PushOptions(Settings));
            repo.Branches.Update(created, m => m.Remote = Origin, m => m.UpstreamBranch = created.CanonicalName);
        }
    });

    /// <summary>
    /// Checks out the branch: the local one, else one made from the remote branch, else a new one
    /// at the current commit.
    /// </summary>
    public Task CheckoutBranch(string branch) => RunAsync(repo =>
    {
        branch = branch.StartsWith($"{Origin}/") ? branch[(Origin.Length + 1)..] : branch;
        var local = repo.Branches[branch];
        if (local is null)
        {
            var tracked = repo.Branches[$"{Origin}/{branch}"];
            local = tracked is null ? repo.CreateBranch(branch) : repo.CreateBranch(branch, tracked.Tip);
            if (tracked is not null)
            {
                repo.Branches.Update(local, m => m.TrackedBranch = tracked.CanonicalName);
            }
        }

        Commands.Checkout(repo, local);
    });

    #endregion

    #region Index and commits

    public void Add(string path) => Stage(path);

    public void Stage(string path) => Run(repo => Commands.Stage(repo, Normalize(path)));

    public void StagePaths(IEnumerable<string> paths) => Run(repo => Commands.Stage(repo, paths.Select(Normalize).ToList()));

    public void StageAll() => Run(repo => Commands.Stage(repo, "*"));

    /// <summary>
    /// Commits the index; null when nothing is staged.
    /// </summary>
    public string Commit(string message, string author) => Run(repo => CommitIndex(repo, message, author));

    public async Task StageAndCommitAsync(Identity identity) => await RunAsync(repo =>
    {
        Commands.Stage(repo, "*");
        CommitIndex(repo, $"Changes by {identity?.Name}", identity?.Name);
    });

    private string CommitIndex(Repository repo, string message, string author)
    {
        var status = repo.RetrieveStatus(new StatusOptions());
        if (!status.Staged.Any() && !status.Added.Any() && !status.Removed.Any() && repo.Info.CurrentOperation != CurrentOperation.Merge)
        {
            return null;
        }

        var signature = SignatureOf(author);
        return repo.Commit(message ?? string.Empty, signature, signature).Sha;
    }

    public void ResetHard() => Run(repo =>
    {
        if (repo.Head.Tip is not null)
        {
            repo.Reset(ResetMode.Hard, repo.Head.Tip);
        }

        repo.RemoveUntrackedFiles();
    });

    /// <summary>
    /// Discards the changes of the paths (all when none are given): tracked files go back to the
    /// last commit, new files are removed.
    /// </summary>
    public void Checkout(params string[] paths) => Run(repo =>
    {
        var selected = paths.Select(Normalize).ToHashSet();
        var entries = repo.RetrieveStatus(new StatusOptions()).Where(m => selected.Count == 0 || selected.Contains(m.FilePath)).ToList();
        foreach (var entry in entries.Where(m => m.State.HasFlag(LibGit2Sharp.FileStatus.NewInWorkdir) || m.State.HasFlag(LibGit2Sharp.FileStatus.NewInIndex)))
        {
            if (entry.State.HasFlag(LibGit2Sharp.FileStatus.NewInIndex))
            {
                Commands.Unstage(repo, entry.FilePath);
            }

            File.Delete(Path.Combine(repo.Info.WorkingDirectory, entry.FilePath));
        }

        var tracked = entries.Where(m => !m.State.HasFlag(LibGit2Sharp.FileStatus.NewInWorkdir) && !m.State.HasFlag(LibGit2Sharp.FileStatus.NewInIndex)).Select(m => m.FilePath).ToList();
        if (tracked.Count > 0 && repo.Head.Tip is not null)
        {
            repo.CheckoutPaths(repo.Head.Tip.Sha, tracked, new CheckoutOptions { CheckoutModifiers = CheckoutModifiers.Force });
        }
    });

    #endregion

    #region Status and history

    public bool IsConflicted() => Exists() && Run(repo => repo.Index.Conflicts.Any());

    public bool IsMerging() => Exists() && Run(repo => repo.Info.CurrentOperation == CurrentOperation.Merge);

    public bool TryGetUncommittedChanges(out IEnumerable<GitChange> changes)
    {
        changes = GetUncommittedChanges().ToList();
        return changes.Any();
    }

    public IEnumerable<GitChange> GetUncommittedChanges() => !Exists() ? new List<GitChange>() : Run(repo => repo.RetrieveStatus(new StatusOptions())
        .Where(m => m.State != LibGit2Sharp.FileStatus.Ignored && m.State != LibGit2Sharp.FileStatus.Unaltered)
        .Select(m => new GitChange { Path = m.FilePath, Status = (FileStatus)(int)m.State, Type = TypeOf(m.State) })
        .ToList());

    /// <summary>
    /// One line: the branch, how far it is ahead of and behind the remote branch, the uncommitted
    /// changes and a merge in progress.
    /// </summary>
    public string GetStatus() => Run(repo =>
    {
        var status = new StringBuilder($"On branch {repo.Head.FriendlyName}");
        if (repo.Head.TrackedBranch is not null)
        {
            status.Append($", ahead {repo.Head.TrackingDetails.AheadBy ?? 0}, behind {repo.Head.TrackingDetails.BehindBy ?? 0} of {repo.Head.TrackedBranch.FriendlyName}");
        }

        var changes = repo.RetrieveStatus(new StatusOptions()).Count(m => m.State != LibGit2Sharp.FileStatus.Ignored);
        status.Append(changes == 0 ? ", nothing to commit" : $", {changes} uncommitted change(s)");
        if (repo.Info.CurrentOperation == CurrentOperation.Merge)
        {
            status.Append(repo.Index.Conflicts.Any() ? ", merging with conflicts" : ", merging");
        }

        return status.ToString();
    });

    public DataPage<GitCommit> GetCommits(GitCommitPage page) => Run(repo =>
    {
        if (repo.Head.Tip is null)
        {
            return new DataPage<GitCommit> { Results = new List<GitCommit>(), TotalCount = 0 };
        }

        var commits = repo.Commits.QueryBy(new CommitFilter { SortBy = CommitSortStrategies.Time });
        return new DataPage<GitCommit>
        {
            Results = commits.Skip(page.Skip).Take(page.Take).Select(m => new GitCommit { Sha = m.Sha, Author = m.Author.Name, Message = m.MessageShort, Timestamp = m.Author.When.UtcDateTime }).ToList(),
            TotalCount = commits.Count()
        };
    });

    public IEnumerable<ScriptHistory> GetFileHistory(string path) => Run(repo =>
    {
        if (repo.Head.Tip is null)
        {
            return new List<ScriptHistory>();
        }

        path = Normalize(path);
        return repo.Commits.QueryBy(path).Select(m => new ScriptHistory
        {
            CommitId = m.Commit.Sha,
            Content = (m.Commit[m.Path]?.Target as Blob)?.GetContentText(),
            Author = m.Commit.Author.Name,
            Message = m.Commit.Message,
            Timestamp = m.Commit.Author.When.UtcDateTime
        }).ToList();
    });

    public string GetFileContentAtCommit(string path, string sha) => Run(repo => ContentAt(repo.Lookup<LibGit2Sharp.Commit>(sha), Normalize(path)));

    public IEnumerable<GitChange> GetChangesSinceCommit(string sha) => Run(repo => Changes(repo, repo.Lookup<LibGit2Sharp.Commit>(sha)?.Tree, repo.Head.Tip?.Tree, repo.Head.Tip));

    public IEnumerable<GitChange> GetChangesBetweenCommits(string fromSha, string toSha) => Run(repo =>
    {
        var to = repo.Lookup<LibGit2Sharp.Commit>(toSha);
        return Changes(repo, repo.Lookup<LibGit2Sharp.Commit>(fromSha)?.Tree, to?.Tree, to);
    });

    /// <summary>
    /// The files the commit changed against its first parent.
    /// </summary>
    public IEnumerable<GitChange> GetChanges(string sha) => Run(repo =>
    {
        var commit = repo.Lookup<LibGit2Sharp.Commit>(sha) ?? throw new ArgumentException($"No commit {sha}.", nameof(sha));
        return Changes(repo, commit.Parents.FirstOrDefault()?.Tree, commit.Tree, commit);
    });

    public IEnumerable<GitChange> GetAllFiles() => Run(repo =>
    {
        var files = new List<GitChange>();
        if (repo.Head.Tip is not null)
        {
            AddFiles(repo.Head.Tip.Tree, files);
        }

        return files;
    });

    /// <summary>
    /// The file before and after: with a commit, at its first parent and at the commit; without,
    /// at the last commit and in the working folder.
    /// </summary>
    public Tuple<string, string> GetDiff(string path, string sha) => Run(repo =>
    {
        var commit = repo.Lookup<LibGit2Sharp.Commit>(sha) ?? throw new ArgumentException($"No commit {sha}.", nameof(sha));
        path = Normalize(path);
        return Tuple.Create(ContentAt(commit.Parents.FirstOrDefault(), path), ContentAt(commit, path));
    });

    public Tuple<string, string> GetDiff(string path) => Run(repo =>
    {
        path = Normalize(path);
        var file = Path.Combine(repo.Info.WorkingDirectory, path);
        return Tuple.Create(ContentAt(repo.Head.Tip, path), File.Exists(file) ? File.ReadAllText(file) : null);
    });

    #endregion

    #region Files

    public string GetFileContent(string path) => File.ReadAllText(FullPath(path));

    public bool FileExists(string path) => File.Exists(FullPath(path));

    public bool DirectoryExists(string path) => Directory.Exists(FullPath(path));

    public string WriteFileAndCommit(string path, string content, string message, string committer)
    {
        var file = FullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
        return StageAndCommit(path, message, committer);
    }

    public string DeleteFileAndCommit(string path, string message, string committer)
    {
        File.Delete(FullPath(path));
        return StageAndCommit(path, message, committer);
    }

    /// <summary>
    /// Git keeps no empty folders, so the folder is committed with an empty .gitkeep file.
    /// </summary>
    public string CreateDirectoryAndCommit(string path, string message, string committer)
    {
        Directory.CreateDirectory(FullPath(path));
        File.WriteAllText(Path.Combine(FullPath(path), ".gitkeep"), string.Empty);
        return StageAndCommit(Path.Combine(path, ".gitkeep"), message, committer);
    }

    public string DeleteDirectoryAndCommit(string path, string message, string committer)
    {
        var files = Directory.Exists(FullPath(path)) ? Directory.GetFiles(FullPath(path), "*", SearchOption.AllDirectories).Select(m => Path.GetRelativePath(RepositoryBasePath, m)).ToList() : new List<string>();
        if (Directory.Exists(FullPath(path)))
        {
            Directory.Delete(FullPath(path), true);
        }

        StagePaths(files);
        return Commit(message, committer);
    }

    private string StageAndCommit(string path, string message, string committer)
    {
        Stage(path);
        return Commit(message, committer);
    }

    #endregion

    #region Helpers

    private T Run<T>(Func<Repository, T> action)
    {
        Gate.Wait();
        try
        {
            using var repo = new Repository(RepositoryBasePath);
            return action(repo);
        }
        finally
        {
            Gate.Release();
        }
    }

    private void Run(Action<Repository> action) => Run(repo => { action(repo); return true; });

    private Task RunAsync(Action<Repository> action) => Task.Run(() => Run(action));

    private Task RunAsync(Action action) => Task.Run(() =>
    {
        Gate.Wait();
        try
        {
            action();
        }
        finally
        {
            Gate.Release();
        }
    });

    private string FullPath(string path) => Path.GetFullPath(Path.Combine(RepositoryBasePath, path ?? string.Empty));

    /// <summary>
    /// Repository paths use forward slashes, relative to the repository folder.
    /// </summary>
    private string Normalize(string path) => Path.GetRelativePath(RepositoryBasePath, FullPath(path)).Replace('\\', '/');

    private static Signature SignatureOf(string author)
    {
        var name = string.IsNullOrWhiteSpace(author) ? "Git Sync" : author;
        return new Signature(name, $"{name.Replace(' ', '.')}@{Environment.MachineName}", DateTimeOffset.Now);
    }

    /// <summary>
    /// origin follows the remote of the settings; the credentials in it go through the
    /// credentials handler instead. With an SSH key, ssh is run with that key.
    /// </summary>
    private void ConnectRemote(Repository repo, GitSettings settings)
    {
        if (string.IsNullOrEmpty(settings?.Remote))
        {
            return;
        }

        var remote = repo.Network.Remotes[Origin];
        if (remote is null)
        {
            repo.Network.Remotes.Add(Origin, settings.Remote);
        }
        else if (remote.Url != settings.Remote)
        {
            repo.Network.Remotes.Update(Origin, m => m.Url = settings.Remote);
        }

        var sshCommand = WriteSshKey();
        if (sshCommand is not null)
        {
            repo.Config.Set("core.sshCommand", sshCommand);
        }
        else
        {
            repo.Config.Unset("core.sshCommand");
        }
    }

    /// <summary>
    /// The SSH key of this computer (or of its settings) in a file only this user reads, and the
    /// ssh command that uses it, or null when no key is set. libgit2 runs core.sshCommand as one
    /// program without a shell, so outside Windows the command is a script beside the key.
    /// </summary>
    private string WriteSshKey()
    {
        var key = SettingsService?.GetSshKeyForComputer();
        if (string.IsNullOrEmpty(key?.PrivateKey))
        {
            return null;
        }

        var folder = Path.Combine(Path.GetDirectoryName(RepositoryBasePath)!, ".ssh");
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, $"{string.Concat(key.Name.Split(Path.GetInvalidFileNameChars()))}.key");
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        using (var writer = new StreamWriter(file, options))
        {
            writer.Write(Decrypt(key.PrivateKey).ReplaceLineEndings("\n").TrimEnd('\n') + "\n");
        }

        var command = $"ssh -i \"{file.Replace('\\', '/')}\" -o IdentitiesOnly=yes -o StrictHostKeyChecking=accept-new";
        if (OperatingSystem.IsWindows())
        {
            return command;
        }

        var script = Path.ChangeExtension(file, ".sh");
        File.WriteAllText(script, $"#!/bin/sh\nexec {command} \"$@\"\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return script;
    }

    private FetchOptions FetchOptions(GitSettings settings)
    {
        var options = new FetchOptions { CertificateCheck = CertificateCheck, Prune = true };
        if (!string.IsNullOrEmpty(settings?.UserName) || !string.IsNullOrEmpty(settings?.Password))
        {
            var password = Decrypt(settings.Password);
            options.CredentialsProvider = (url, user, types) => new UsernamePasswordCredentials { Username = settings.UserName ?? user, Password = password ?? string.Empty };
        }

        if (!string.IsNullOrEmpty(settings?.ProxyUrl))
        {
            options.ProxyOptions.ProxyType = LibGit2Sharp.ProxyType.Specified;
            options.ProxyOptions.Url = settings.ProxyUrl;
        }

        return options;
    }

    private PushOptions PushOptions(GitSettings settings)
    {
        var fetch = FetchOptions(settings);
        var options = new PushOptions { CredentialsProvider = fetch.CredentialsProvider, CertificateCheck = CertificateCheck };
        options.ProxyOptions.ProxyType = fetch.ProxyOptions.ProxyType;
        options.ProxyOptions.Url = fetch.ProxyOptions.Url;
        return options;
    }

    /// <summary>
    /// The server keeps git passwords and SSH keys encrypted by the secret manager; the
    /// command-line tool stores the password it is given.
    /// </summary>
    private string Decrypt(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        try
        {
            return _serviceProvider.GetService<ISecretManagerService>()?.DecryptString(value) ?? value;
        }
        catch (Exception)
        {
            return value;
        }
    }

    /// <summary>
    /// Certificates libgit2 finds invalid pass only when GIT_SSL_NO_VERIFY is true, the variable
    /// "psu git disable-crl" sets.
    /// </summary>
    private static bool CertificateCheck(LibGit2Sharp.Certificate certificate, bool valid, string host) =>
        valid || string.Equals(Environment.GetEnvironmentVariable("GIT_SSL_NO_VERIFY"), "true", StringComparison.OrdinalIgnoreCase);

    private void UpdateSubmodules(Repository repo, GitSettings settings)
    {
        if (settings?.UpdateSubmodules != true)
        {
            return;
        }

        foreach (var submodule in repo.Submodules)
        {
            var options = new SubmoduleUpdateOptions { Init = true };
            options.FetchOptions.CredentialsProvider = FetchOptions(settings).CredentialsProvider;
            options.FetchOptions.CertificateCheck = CertificateCheck;
            repo.Submodules.Update(submodule.Name, options);
        }
    }

    private static ChangeType TypeOf(LibGit2Sharp.FileStatus state) => state switch
    {
        _ when state.HasFlag(LibGit2Sharp.FileStatus.Conflicted) => ChangeType.Conflicted,
        _ when state.HasFlag(LibGit2Sharp.FileStatus.NewInIndex) || state.HasFlag(LibGit2Sharp.FileStatus.NewInWorkdir) => ChangeType.Added,
        _ when state.HasFlag(LibGit2Sharp.FileStatus.DeletedFromIndex) || state.HasFlag(LibGit2Sharp.FileStatus.DeletedFromWorkdir) => ChangeType.Deleted,
        _ when state.HasFlag(LibGit2Sharp.FileStatus.RenamedInIndex) || state.HasFlag(LibGit2Sharp.FileStatus.RenamedInWorkdir) => ChangeType.Renamed,
        _ => ChangeType.Modified
    };

    private static List<GitChange> Changes(Repository repo, Tree from, Tree to, LibGit2Sharp.Commit commit) => repo.Diff.Compare<TreeChanges>(from, to)
        .Select(m => new GitChange { Path = m.Path, Type = (ChangeType)(int)m.Status, Status = FileStatus.Unaltered, CommitId = commit?.Sha, Committer = commit?.Committer.Name, Notes = m.OldPath != m.Path ? m.OldPath : null })
        .ToList();

    private static void AddFiles(Tree tree, List<GitChange> files)
    {
        foreach (var entry in tree)
        {
            if (entry.TargetType == TreeEntryTargetType.Tree)
            {
                files.Add(new GitChange { Path = entry.Path, IsDirectory = true, Type = ChangeType.Unmodified });
                AddFiles((Tree)entry.Target, files);
            }
            else
            {
                files.Add(new GitChange { Path = entry.Path, Type = ChangeType.Unmodified });
            }
        }
    }

    private static string ContentAt(LibGit2Sharp.Commit commit, string path) => (commit?[path]?.Target as Blob)?.GetContentText();

    /// <summary>
    /// Git marks its object files read-only, which Directory.Delete refuses on Windows.
    /// </summary>
    private static void DeleteDirectory(string path)
    {
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            File.SetAttributes(file, FileAttributes.Normal);
        }

        Directory.Delete(path, true);
    }

    #endregion
}
