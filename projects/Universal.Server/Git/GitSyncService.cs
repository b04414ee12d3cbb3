using System.Diagnostics;
using LibGit2Sharp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using UniversalAutomation;
using GitCommit = PowerShellUniversal.GitCommit;

namespace PowerShellUniversal.Git;

/// <summary>
/// Keeps the repository folder in step with the remote of this computer's git settings. At start
/// it takes the git settings from appsettings.json (GitSettingsService.ReadAppsettingsAsync), then
/// syncs every Interval minutes: the first sync clones. TwoWay pulls and pushes, OneWay only takes
/// the remote branch (local changes are dropped), PushOnly only pushes. In Automatic mode the
/// changes in the folder are committed before; in Manual mode they are committed in an editing
/// session (StartEditing, CompleteEditingAsync), during which the timed sync waits. After a pull
/// that changed files the configuration is read again. Each sync is recorded as a GitStatus row.
/// </summary>
[Service(typeof(IGitSyncService), ServiceLifetime.Singleton)]
public class GitSyncService : BackgroundService, IGitSyncService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<GitSyncService> _logger;
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    private CancellationTokenSource _current;
    private volatile bool _editing;

    public GitSyncService(IServiceScopeFactory scopes, ILogger<GitSyncService> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    private GitSettings Settings
    {
        get
        {
            using var scope = _scopes.CreateScope();
            return scope.ServiceProvider.GetRequiredService<IGitSettingsService>().GetSettingsForComputer();
        }
    }

    public bool IsEnabled => Settings is not null;

    public GitSyncBehavior Behavior => Settings?.SyncBehavior ?? GitSyncBehavior.TwoWay;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Yield();
        try
        {
            using var scope = _scopes.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<IGitSettingsService>();
            await settings.ReadAppsettingsAsync();
            await settings.UpdateComputerAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Git settings could not be read; git sync stays off.");
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            var interval = TimeSpan.FromMinutes(1);
            try
            {
                if (Settings is { } settings)
                {
                    interval = TimeSpan.FromMinutes(Math.Max(1, settings.Interval));
                    await Sync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Git sync failed.");
            }

            try
            {
                await Task.Delay(interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public Task ForceSync() => Sync(force: true);

    /// <summary>
    /// One sync; a sync already running makes a timed one skip and a forced one wait.
    /// </summary>
    public async Task Sync(bool force = false, bool throwOnFailure = false)
    {
        if (!await _syncLock.WaitAsync(force ? Timeout.Infinite : 0))
        {
            return;
        }

        using var scope = _scopes.CreateScope();
        var git = scope.ServiceProvider.GetRequiredService<IGitService>();
        using var cancellation = _current = new CancellationTokenSource();
        var token = cancellation.Token;
        var watch = Stopwatch.StartNew();
        var settings = Settings;
        var status = new GitStatus
        {
            Timestamp = DateTime.UtcNow,
            ComputerName = (await scope.ServiceProvider.GetRequiredService<IComputerService>().GetThisComputerAsync()).Name,
            Location = git.RepositoryBasePath,
            Remote = GitRemoteUrl.RemoveCredentials(settings?.Remote),
            Result = GitStatusResult.Success
        };
        Exception failure = null;
        try
        {
            if (settings is null)
            {
                return;
            }

            if ((settings.Paused || _editing) && !force)
            {
                status.Result = settings.Paused ? GitStatusResult.Skipped : GitStatusResult.EditInProgress;
                return;
            }

            var before = git.HeadSha;
            if (!git.Exists())
            {
                await git.InitializeAsync();
            }
            else
            {
                git.UpdateRemote();
            }

            if (git.IsConflicted() || git.IsMerging())
            {
                status.Result = GitStatusResult.Conflict;
                status.ResultMessage = "The repository has an unfinished merge.";
                return;
            }

            var hasRemote = !string.IsNullOrEmpty(settings.Remote);
            if (settings.SyncBehavior != GitSyncBehavior.OneWay && settings.Mode == GitMode.Automatic && git.TryGetUncommittedChanges(out _))
            {
                git.StageAll();
                git.Commit($"Changes made on {status.ComputerName}", null);
            }

            token.ThrowIfCancellationRequested();
            if (hasRemote && settings.SyncBehavior == GitSyncBehavior.OneWay)
            {
                git.ResetHard();
            }

            if (hasRemote && settings.SyncBehavior != GitSyncBehavior.PushOnly)
            {
                await git.PullAsync();
            }

            token.ThrowIfCancellationRequested();
            if (hasRemote && settings.SyncBehavior != GitSyncBehavior.OneWay && git.IsPushRequired())
            {
                await git.PushAsync();
            }

            status.CommitId = git.HeadSha;
            if (status.CommitId != before && settings.SyncBehavior != GitSyncBehavior.PushOnly)
            {
                status.Changes = before is null ? git.GetAllFiles().Count(m => !m.IsDirectory) : git.GetChangesBetweenCommits(before, status.CommitId).Count();
                await ReloadConfigurationAsync(scope.ServiceProvider, status, token);
            }
        }
        catch (Exception ex)
        {
            failure = ex;
            status.Result = ResultOf(ex, git);
            status.ResultMessage = ex.Message;
            _logger.LogError(ex, "Git sync of {Location} failed: {Result}.", status.Location, status.Result);
        }
        finally
        {
            _current = null;
            status.SyncTime = watch.Elapsed;
            if (settings is not null)
            {
                await scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<GitStatus>().InsertAsync(status);
            }

            _syncLock.Release();
        }

        if (failure is not null && throwOnFailure)
        {
            throw failure;
        }
    }

    public void Cancel(string node)
    {
        using var scope = _scopes.CreateScope();
        if (string.IsNullOrEmpty(node) || node.Equals(scope.ServiceProvider.GetRequiredService<IComputerService>().GetThisComputer().Name, StringComparison.OrdinalIgnoreCase))
        {
            _current?.Cancel();
        }
    }

    #region Editing

    public BoolRequest IsEditing() => new(_editing);

    /// <summary>
    /// Starts an editing session; null when one is already open.
    /// </summary>
    public GitStatus StartEditing()
    {
        if (_editing)
        {
            return null;
        }

        _editing = true;
        using var scope = _scopes.CreateScope();
        var git = scope.ServiceProvider.GetRequiredService<IGitService>();
        return new GitStatus { Timestamp = DateTime.UtcNow, CommitId = git.HeadSha, Location = git.RepositoryBasePath, Changes = git.GetUncommittedChanges().Count(), Result = GitStatusResult.EditInProgress };
    }

    /// <summary>
    /// Discards the changes of the commit (all changes when it names none); the session ends when
    /// no change is left.
    /// </summary>
    public Task CancelEditing(GitCommit gitCommit)
    {
        using var scope = _scopes.CreateScope();
        var git = scope.ServiceProvider.GetRequiredService<IGitService>();
        git.Checkout(gitCommit?.Changes?.Select(m => m.Path).ToArray() ?? Array.Empty<string>());
        _editing = git.TryGetUncommittedChanges(out _) && gitCommit?.Changes?.Count > 0;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Commits the changes of the commit (all when it names none) with its message and author,
    /// then pulls (TwoWay) and pushes, and ends the session.
    /// </summary>
    public async Task<CompleteEditingResponse> CompleteEditingAsync(GitCommit commit)
    {
        await _syncLock.WaitAsync();
        using var scope = _scopes.CreateScope();
        var git = scope.ServiceProvider.GetRequiredService<IGitService>();
        try
        {
            var settings = Settings;
            var paths = commit.Changes?.Select(m => m.Path).ToList();
            try
            {
                if (paths?.Count > 0)
                {
                    git.StagePaths(paths);
                }
                else
                {
                    git.StageAll();
                }

                if (git.Commit(commit.Message, commit.Author) is null)
                {
                    return CompleteEditingStatus.None;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Committing the edits failed.");
                return CompleteEditingStatus.CommitFailure;
            }

            _editing = false;
            if (string.IsNullOrEmpty(settings?.Remote))
            {
                return CompleteEditingStatus.Success;
            }

            if (settings.SyncBehavior == GitSyncBehavior.TwoWay)
            {
                try
                {
                    var before = git.HeadSha;
                    await git.PullAsync();
                    if (git.HeadSha != before)
                    {
                        await ReloadConfigurationAsync(scope.ServiceProvider, new GitStatus(), CancellationToken.None);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Pulling after the edits failed.");
                    return git.IsConflicted() || git.IsMerging() ? CompleteEditingStatus.Conflict : CompleteEditingStatus.PullFailure;
                }
            }

            try
            {
                await git.PushAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Pushing the edits failed.");
                return CompleteEditingStatus.PushFailure;
            }

            return CompleteEditingStatus.Success;
        }
        finally
        {
            _syncLock.Release();
        }
    }

    #endregion

    /// <summary>
    /// Reads the configuration again from the pulled files; the file watcher is paused meanwhile so
    /// that it does not read them a second time.
    /// </summary>
    private async Task ReloadConfigurationAsync(IServiceProvider services, GitStatus status, CancellationToken token)
    {
        var configuration = services.GetService<IUniversalConfigurationService>();
        if (configuration is null)
        {
            return;
        }

        using var pause = services.GetService<IConfigurationSystemWatcher>()?.Pause();
        try
        {
            await configuration.SyncAsync(false, token);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reading the configuration after the pull failed.");
            status.Result = GitStatusResult.ConfigurationReloadError;
            status.ResultMessage = ex.Message;
        }
    }

    private static GitStatusResult ResultOf(Exception ex, IGitService git) => ex switch
    {
        OperationCanceledException => GitStatusResult.Cancelled,
        CheckoutConflictException => GitStatusResult.LocalAndRemoteChanges,
        _ when git.IsConflicted() || git.IsMerging() => GitStatusResult.Conflict,
        LibGit2SharpException when ex.Message.Contains("authentication", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("401") || ex.Message.Contains("403") => GitStatusResult.InvalidCredentials,
        LibGit2SharpException when ex.Message.Contains("ssh", StringComparison.OrdinalIgnoreCase) && ex.Message.Contains("key", StringComparison.OrdinalIgnoreCase) => GitStatusResult.InvalidSshKey,
        LibGit2SharpException when ex.Message.Contains("failed to resolve", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("could not connect", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("timed out", StringComparison.OrdinalIgnoreCase) => GitStatusResult.NetworkError,
        _ => GitStatusResult.Failed
    };
}
