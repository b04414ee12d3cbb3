using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal.Configuration;

/// <summary>
/// The server's start as its steps report it: loading, ready or failed.
/// </summary>
[Service(typeof(IStartupStateService), ServiceLifetime.Singleton)]
public class StartupStateService : IStartupStateService
{
    private readonly object _sync = new();
    private StartupStateSnapshot _current = new(StartupStateStatus.Loading, "Starting", false);

    public StartupStateSnapshot Current
    {
        get
        {
            lock (_sync) return _current;
        }
    }

    public void SetLoading(string message) => Set(StartupStateStatus.Loading, message, null);

    public void MarkDatabaseInitialized() => Set(null, null, true);

    public void SetReady() => Set(StartupStateStatus.Ready, "Ready", null);

    public void SetError(string message) => Set(StartupStateStatus.Error, message, null);

    private void Set(StartupStateStatus? status, string message, bool? databaseInitialized)
    {
        lock (_sync)
        {
            _current = new StartupStateSnapshot(status ?? _current.Status, message ?? _current.Message, databaseInitialized ?? _current.DatabaseInitialized);
        }
    }
}
