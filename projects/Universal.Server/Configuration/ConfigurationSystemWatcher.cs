using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Interfaces;
using UniversalAutomation;

namespace PowerShellUniversal.Configuration;

/// <summary>
/// Reads the repository's configuration at start, then watches the repository folder and reads
/// the configuration a changed file belongs to. Changes come in bursts (an editor saves in
/// several steps), so a file is read once its folder has been quiet for a moment. The server's
/// own writes are skipped: while paused, and where CheckSum announced the content.
/// </summary>
[Service(typeof(IConfigurationSystemWatcher), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Singleton, true)]
public class ConfigurationSystemWatcher : IConfigurationSystemWatcher, IDisposable
{
    private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(500);

    private readonly IServiceProvider _services;
    private readonly IConfigurationService _configuration;
    private readonly IStartupStateService _startup;
    private readonly ILogger<ConfigurationSystemWatcher> _logger;
    private readonly Channel<string> _changes = Channel.CreateUnbounded<string>();
    private readonly ConcurrentDictionary<string, string> _checkSums = new();
    private readonly CancellationTokenSource _stopping = new();
    private FileSystemWatcher _watcher;
    private Task _processing = Task.CompletedTask;
    private int _paused;
    private DateTime _pausedUntil;
    private volatile bool _enabled = true;
    private volatile bool _throwOnTrigger;

    public ConfigurationSystemWatcher(IServiceProvider services, IConfigurationService configuration, IStartupStateService startup, ILogger<ConfigurationSystemWatcher> logger)
    {
        _services = services;
        _configuration = configuration;
        _startup = startup;
        _logger = logger;
    }

    private string Root => Path.GetFullPath(_configuration.RepositoryDirectory);

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.Combine(Root, ".universal"));
        _startup.SetLoading("Reading the configuration");
        try
        {
            var configuration = _services.GetRequiredService<IUniversalConfigurationService>();
            foreach (var failed in (await configuration.SyncAndGetStatusAsync(true, cancellationToken)).Where(m => !m.Success))
            {
                _logger.LogError("Reading the configuration of {Type} failed: {Error}", failed.Type, failed.Error);
            }

            // Resources the appsettings define come after the repository's own.
            try
            {
                using var scope = _services.CreateScope();
                var resources = scope.ServiceProvider.GetRequiredService<IResourceConfigurationProvider>();
                await resources.ConfigureAsync();
                await resources.PostConfigureAsync();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Creating the resources of the Resources setting failed.");
            }

            _startup.SetReady();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Reading the configuration failed.");
            _startup.SetError(ex.Message);
        }

        _watcher = new FileSystemWatcher(Root)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size
        };
        _watcher.Changed += OnChanged;
        _watcher.Created += OnChanged;
        _watcher.Deleted += OnChanged;
        _watcher.Renamed += (sender, e) =>
        {
            OnChanged(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, Path.GetDirectoryName(e.OldFullPath), e.OldName));
            OnChanged(sender, e);
        };
        _watcher.EnableRaisingEvents = true;
        _processing = Task.Run(() => ProcessAsync(_stopping.Token));
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_watcher != null)
        {
            _watcher.EnableRaisingEvents = false;
        }

        _stopping.Cancel();
        _changes.Writer.TryComplete();
        await Task.WhenAny(_processing, Task.Delay(Timeout.Infinite, cancellationToken));
    }

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        var relative = Path.GetRelativePath(Root, e.FullPath);
        if (!_enabled || Volatile.Read(ref _paused) > 0 || DateTime.UtcNow < _pausedUntil ||
            relative.Split(Path.DirectorySeparatorChar).Any(m => m == ".git"))
        {
            return;
        }

        _changes.Writer.TryWrite(e.FullPath);
    }

    private async Task ProcessAsync(CancellationToken cancellationToken)
    {
        var reader = _changes.Reader;
        try
        {
            while (await reader.WaitToReadAsync(cancellationToken))
            {
                var paths = new HashSet<string>();
                do
                {
                    while (reader.TryRead(out var path))
                    {
                        paths.Add(path);
                    }

                    await Task.Delay(Quiet, cancellationToken);
                }
                while (reader.TryPeek(out _));

                var changed = paths.Where(IsChanged).Select(m => Path.GetRelativePath(Root, m)).ToArray();
                if (changed.Length == 0)
                {
                    continue;
                }

                try
                {
                    await ReadAsync(changed, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "Reading the changed files {Files} failed.", string.Join(", ", changed));
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task ReadAsync(IEnumerable<string> relativePaths, CancellationToken cancellationToken)
    {
        if (_throwOnTrigger)
        {
            throw new InvalidOperationException("The configuration watcher was triggered.");
        }

        _logger.LogInformation("Configuration files changed: {Files}", string.Join(", ", relativePaths));
        await _services.GetRequiredService<IUniversalConfigurationService>().ProcessFilesAsync(relativePaths, cancellationToken);
    }

    /// <summary>
    /// False for a file whose content is what the server announced it would write.
    /// </summary>
    private bool IsChanged(string fullPath)
    {
        if (!_checkSums.TryRemove(fullPath, out var expected))
        {
            return true;
        }

        try
        {
            return !File.Exists(fullPath) || Hash(File.ReadAllText(fullPath)) != expected;
        }
        catch (IOException)
        {
            return true;
        }
    }

    private static string Hash(string contents) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(contents)));

    [Permission("settings.deployments", "execute")]
    public IDisposable Pause()
    {
        Interlocked.Increment(ref _paused);
        return new Resume(this);
    }

    private sealed class Resume(ConfigurationSystemWatcher watcher) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                // The events of the last writes may still be on their way.
                watcher._pausedUntil = DateTime.UtcNow + TimeSpan.FromMilliseconds(200);
                Interlocked.Decrement(ref watcher._paused);
            }
        }
    }

    [Permission("settings.deployments", "execute")]
    public Task EnableAsync()
    {
        _enabled = true;
        return Task.CompletedTask;
    }

    [Permission("settings.deployments", "execute")]
    public Task DisableAsync()
    {
        _enabled = false;
        return Task.CompletedTask;
    }

    [Permission("settings.deployments", "execute")]
    public void CheckSum(string filePath, string contents)
    {
        _checkSums[Path.GetFullPath(filePath)] = Hash(contents);
    }

    [Permission("settings.deployments", "execute")]
    public Task NotifyChange(string fullPath) => ReadAsync(new[] { Path.GetRelativePath(Root, fullPath) }, default);

    [Permission("settings.deployments", "execute")]
    public void ThrowOnTrigger() => _throwOnTrigger = true;

    [Permission("settings.deployments", "execute")]
    public void StopThrowOnTrigger() => _throwOnTrigger = false;

    public void Dispose()
    {
        _watcher?.Dispose();
        _stopping.Dispose();
    }
}
