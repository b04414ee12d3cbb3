using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using UniversalAutomation;

namespace PowerShellUniversal.Git;

/// <summary>
/// Clones the repository folder again from the remote and reads the configuration from it; on
/// another computer through IComputerService.
/// </summary>
[Service(typeof(IRepositoryRecloneService), ServiceLifetime.Transient)]
public class RepositoryRecloneService : IRepositoryRecloneService
{
    private readonly IGitService _git;
    private readonly IGitSyncService _sync;
    private readonly IComputerService _computers;
    private readonly IServiceProvider _services;

    public RepositoryRecloneService(IGitService git, IGitSyncService sync, IComputerService computers, IServiceProvider services)
    {
        _git = git;
        _sync = sync;
        _computers = computers;
        _services = services;
    }

    public async Task RecloneRepositoryAsync()
    {
        using (_services.GetService<IConfigurationSystemWatcher>()?.Pause())
        {
            await _git.InitializeAsync(force: true);
        }

        await _sync.Sync(force: true, throwOnFailure: true);
        if (_services.GetService<IUniversalConfigurationService>() is { } configuration)
        {
            await configuration.SyncAsync();
        }
    }

    public void RecloneRepositoryOnComputer(string computerName) => _computers.RunMethod<IRepositoryRecloneService>(computerName, m => m.RecloneRepositoryAsync());
}
