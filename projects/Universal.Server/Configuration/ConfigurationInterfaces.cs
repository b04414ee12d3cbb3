using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal.Interfaces;

/// <summary>
/// The server settings as a gRPC service (the model service of the one Settings record).
/// </summary>
public interface ISettingsService : PowerShellUniversal.Platform.IModelService<Settings>
{
}

/// <summary>
/// Moves the configuration from the database back into the repository (Database to Repository
/// persistence mode).
/// </summary>
public interface IRepositoryModeSwitch
{
    /// <summary>
    /// The servers with a recent heartbeat, which must be stopped before switching.
    /// </summary>
    IReadOnlyList<string> GetOnlineServers();

    /// <summary>
    /// Exports the configuration into the repository and switches to Repository mode; returns
    /// the folder that holds the backup of the files it replaced.
    /// </summary>
    Task<string> SwitchToRepositoryAsync(string backupPath = null, bool force = false, CancellationToken cancellationToken = default);
}
