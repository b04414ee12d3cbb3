/*
 * Keeps two long-lived PowerShell runspaces for SecretManagement work, each guarded by its own
 * lock. One is an operations runspace where default vaults are registered. The other is an
 * optional validation runspace, rebuilt whenever the vault registry file's hash changes. Execute
 * prefers the validation runspace when asked and falls back to the operations runspace when it is
 * unavailable, with a one-minute backoff after a failure. Runspaces are recreated when closed or
 * when the requested process mode changes, and Reset or Dispose tears both down.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PowerShellUniversal.Secrets;

public sealed class SecretManagementRunspaces : IDisposable
{
    /// <summary>
    /// Factory for the operations runspace, given the out-of-process flag; Owner, when set, is
    /// disposed after the runspace.
    /// </summary>
    private readonly Func<bool, (Runspace Runspace, IDisposable? Owner)> _createRunspace;
    private readonly Func<(Runspace Runspace, IDisposable? Owner)> _createValidationRunspace;
    private readonly RunspaceSlot _operations = new();
    private readonly RunspaceSlot _validation = new();
    private readonly string? _registryPath;
    /// <summary>
    /// Tracks whether default vaults are registered in the current operations runspace and for
    /// which mode; cleared whenever that runspace is replaced.
    /// </summary>
    private bool _defaultVaultsCreated;
    private bool _defaultVaultsOutOfProcess;
    private string? _validationRegistryRevision;
    /// <summary>
    /// Environment.TickCount64 value before which a failed validation runspace is not retried; 0
    /// means no wait.
    /// </summary>
    private long _validationRetryAt;
    private int _disposed;

    public SecretManagementRunspaces(
        Func<bool, (Runspace Runspace, IDisposable? Owner)> createRunspace,
        Func<(Runspace Runspace, IDisposable? Owner)> createValidationRunspace,
        string? registryPath = null)
    {
        ArgumentNullException.ThrowIfNull(createRunspace);
        ArgumentNullException.ThrowIfNull(createValidationRunspace);

        _createRunspace = createRunspace;
        _createValidationRunspace = createValidationRunspace;
        _registryPath = registryPath ?? GetRegistryPath();
    }

    internal TResult Execute<TResult>(
bool useOutOfProcess,
bool useValidationRunspace,
Action<PowerShell> registerDefaultVaults,
Action<Exception> reportValidationHostFailure,
Func<PowerShell, TResult> action)
    {
        if (useValidationRunspace)
        {
            // Done before taking the validation lock, so the two locks are never held together and
            // default vaults are registered before the validation runspace is used.
            EnsureDefaultVaults(useOutOfProcess, registerDefaultVaults);

            lock (_validation.SyncRoot)
            {
                ThrowIfDisposed();

                if (GetValidationRunspace(reportValidationHostFailure) is { } validationRunspace)
                {
                    return Execute(validationRunspace, action);
                }
            }
        }

        // Reached when validation is not requested or its runspace is unavailable, so the action
        // runs in the operations runspace instead.
        lock (_operations.SyncRoot)
        {
            ThrowIfDisposed();

            var runspace = GetRunspace(_operations, useOutOfProcess);
            RegisterDefaultVaultsIfNeeded(runspace, useOutOfProcess, registerDefaultVaults);
            return Execute(runspace, action);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            Reset();
        }
    }

    /// <summary>
    /// The finally tears down the validation runspace even if disposing the operations runspace
    /// throws.
    /// </summary>
    internal void Reset()
    {
        try
        {
            lock (_operations.SyncRoot)
            {
                Volatile.Write(ref _defaultVaultsCreated, false);
                DisposeRunspace(_operations);
            }
        }
        finally
        {
            lock (_validation.SyncRoot)
            {
                DisposeRunspace(_validation);
                _validationRegistryRevision = null;
                _validationRetryAt = 0;
            }
        }
    }

    private void EnsureDefaultVaults(bool useOutOfProcess, Action<PowerShell> registerDefaultVaults)
    {
        // Lock-free fast path; the check is repeated under the lock in
        // RegisterDefaultVaultsIfNeeded.
        if (Volatile.Read(ref _defaultVaultsCreated) && _defaultVaultsOutOfProcess == useOutOfProcess)
        {
            return;
        }

        lock (_operations.SyncRoot)
        {
            ThrowIfDisposed();
            var runspace = GetRunspace(_operations, useOutOfProcess);
            RegisterDefaultVaultsIfNeeded(runspace, useOutOfProcess, registerDefaultVaults);
        }
    }

    private void RegisterDefaultVaultsIfNeeded(Runspace runspace, bool useOutOfProcess, Action<PowerShell> registerDefaultVaults)
    {
        if (_defaultVaultsCreated && _defaultVaultsOutOfProcess == useOutOfProcess)
        {
            return;
        }

        using var powerShell = PowerShell.Create();
        powerShell.Runspace = runspace;
        registerDefaultVaults(powerShell);
        _defaultVaultsOutOfProcess = useOutOfProcess;
        // Set only after registerDefaultVaults returns, so a registration that throws is retried
        // on the next call.
        Volatile.Write(ref _defaultVaultsCreated, true);
    }

    private Runspace GetRunspace(RunspaceSlot slot, bool useOutOfProcess)
    {
        // For example, a slot opened in-process but now asked for out-of-process is disposed and
        // rebuilt even though it is still Opened.
        if (slot.Runspace is not { RunspaceStateInfo.State: RunspaceState.Opened }
            || slot.RequestedOutOfProcess != useOutOfProcess)
        {
            // A new operations runspace has no registered vaults, so the flag is cleared to force
            // registration.
            if (ReferenceEquals(slot, _operations))
            {
                Volatile.Write(ref _defaultVaultsCreated, false);
            }

            DisposeRunspace(slot);
            (slot.Runspace, slot.Owner) = _createRunspace(useOutOfProcess);
            slot.RequestedOutOfProcess = useOutOfProcess;
        }

        return slot.Runspace;
    }

    private Runspace? GetValidationRunspace(Action<Exception> reportValidationHostFailure)
    {
        // Inside the backoff window with no open runspace, null tells Execute to use the
        // operations runspace.
        if (_validation.Runspace is not { RunspaceStateInfo.State: RunspaceState.Opened }
            && Environment.TickCount64 < _validationRetryAt)
        {
            return null;
        }

        try
        {
            var registryRevision = GetRegistryRevision();

            // An open runspace is reused only while the registry file hash matches the one
            // captured when it was built.
            if (_validation.Runspace is { RunspaceStateInfo.State: RunspaceState.Opened }
                && _validationRegistryRevision == registryRevision)
            {
                return _validation.Runspace;
            }

            DisposeRunspace(_validation);
            _validationRegistryRevision = null;
            (_validation.Runspace, _validation.Owner) = _createValidationRunspace();
            _validationRegistryRevision = registryRevision;
            _validationRetryAt = 0;
            return _validation.Runspace;
        }
        catch (Exception ex)
        {
            DisposeRunspace(_validation);
            _validationRegistryRevision = null;
            // For example, a failure at tick 5,000 blocks retries until tick 65,000.
            _validationRetryAt = Environment.TickCount64 + 60_000;
            reportValidationHostFailure(ex);
            return null;
        }
    }

    /// <summary>
    /// Returns the hex SHA-256 of the registry file, or an empty string when no path is known or
    /// the file or directory is missing, so those cases compare equal.
    /// </summary>
    private string GetRegistryRevision()
    {
        if (_registryPath is null)
        {
            return string.Empty;
        }

        try
        {
            using var stream = new FileStream(_registryPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
        }
        catch (FileNotFoundException)
        {
            return string.Empty;
        }
        catch (DirectoryNotFoundException)
        {
            return string.Empty;
        }
    }

    private static string? GetRegistryPath()
    {
        var appData = OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : Environment.GetEnvironmentVariable("HOME");

        // Without a base folder there is no path, and the revision stays empty.
        if (string.IsNullOrEmpty(appData))
        {
            return null;
        }

        if (!OperatingSystem.IsWindows())
        {
            return Path.Combine(appData, ".secretmanagement", "secretvaultregistry", "vaultinfo");
        }

        return Path.Combine(appData, "Microsoft", "PowerShell", "secretmanagement", "secretvaultregistry", "vaultinfo");
    }

    private static TResult Execute<TResult>(Runspace runspace, Func<PowerShell, TResult> action)
    {
        using var powerShell = PowerShell.Create();
        powerShell.Runspace = runspace;
        return action(powerShell);
    }

    /// <summary>
    /// The slot is cleared before disposal, so it holds no stale runspace even if Dispose throws;
    /// the owner is disposed in finally either way.
    /// </summary>
    private static void DisposeRunspace(RunspaceSlot slot)
    {
        var runspace = slot.Runspace;
        var owner = slot.Owner;
        slot.Runspace = null;
        slot.Owner = null;
        slot.RequestedOutOfProcess = false;

        try
        {
            runspace?.Dispose();
        }
        finally
        {
            owner?.Dispose();
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    }

    private sealed class RunspaceSlot
    {
        public Lock SyncRoot { get; } = new();
        public Runspace? Runspace { get; set; }
        public IDisposable? Owner { get; set; }
        public bool RequestedOutOfProcess { get; set; }
    }
}
