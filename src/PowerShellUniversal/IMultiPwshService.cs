/*
 * Declares a contract for finding an executable path, listing, installing and removing PowerShell
 * versions, and preparing, cleaning up and serving virtual environments for execution
 * environments. Three query methods take an optional refresh flag that defaults to false, and
 * every asynchronous member accepts an optional cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal;

public interface IMultiPwshService
{
    string GetExecutablePath();

    Task<MultiPwshAvailability> GetAvailabilityAsync(bool refresh = false, CancellationToken cancellationToken = default);

    Task<bool> CanInstallAsync(bool refresh = false, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PowerShellVersionInfo>> GetPowerShellVersionsAsync(bool refresh = false, CancellationToken cancellationToken = default);

    Task InstallAsync(string selector, CancellationToken cancellationToken = default);

    Task RemoveAsync(string version, CancellationToken cancellationToken = default);

    /// <summary>
    /// Overload that also takes a scope string, alongside the version-only form above.
    /// </summary>
    Task RemoveAsync(string version, string scope, CancellationToken cancellationToken = default);

    Task EnsureVirtualEnvironmentAsync(ExecutionEnvironment environment, CancellationToken cancellationToken = default);

    Task CleanupVirtualEnvironmentsAsync(CancellationToken cancellationToken = default);

    Task<string> CreateRemoteVirtualEnvironmentDownloadUrlAsync(ExecutionEnvironment environment, string apiUrl, CancellationToken cancellationToken = default);

    /// <summary>
    /// ifNoneMatch is nullable, so callers may pass null when they have no value for it.
    /// </summary>
    Task<VirtualEnvironmentArchiveResult> GetVirtualEnvironmentArchiveAsync(string environmentName, string appToken, string? ifNoneMatch, CancellationToken cancellationToken = default);
}
