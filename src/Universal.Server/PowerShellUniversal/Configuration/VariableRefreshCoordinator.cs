/*
 * Tracks refreshes requested during variable configuration reads and serialises variable
 * mutations. BeginScope pushes a scope onto a per-async-flow chain held in an AsyncLocal, and each
 * new scope links to the one active when it started. Code running inside a scope flags that
 * resources or secrets need refreshing. Disposing a scope restores its predecessor and merges its
 * flags into the nearest outer scope still open, marking itself nested so only the outermost scope
 * acts. A separate one-slot semaphore guards variable mutations and is released through a
 * disposable handle.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal.Configuration;

[Service(typeof(VariableRefreshCoordinator), ServiceLifetime.Singleton)]
public sealed class VariableRefreshCoordinator
{
    /// <summary>
    /// AsyncLocal keeps the scope chain separate for each async flow, so concurrent reads in
    /// unrelated flows do not see each other's scopes.
    /// </summary>
    private readonly AsyncLocal<VariableRefreshScope?> _currentScope = new();
    /// <summary>
    /// Initial and maximum count of one: only one mutation-lock holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _variableMutationLock = new(1, 1);

    internal VariableRefreshScope BeginScope(bool initialSync)
    {
        // Capturing the current value as Previous forms the chain that disposal and
        // TryDeferResourceRefresh walk outward.
        var scope = new VariableRefreshScope(this, initialSync, _currentScope.Value);
        _currentScope.Value = scope;
        return scope;
    }

    /// <summary>
    /// Throws when no scope is active, so callers must run inside a BeginScope/Dispose pair.
    /// </summary>
    internal VariableRefreshScope Current => _currentScope.Value ?? throw new InvalidOperationException("No variable configuration refresh is active.");

    /// <summary>
    /// Walks from the innermost scope outward and stops at the first one not yet disposed. It
    /// returns false only when every scope in the chain has ended or there is none. A scope in
    /// initial sync still returns true, so the walk stops there without a flag being set.
    /// </summary>
    internal bool TryDeferResourceRefresh()
    {
        for (var scope = _currentScope.Value; scope != null; scope = scope.Previous)
        {
            if (scope.TryRequireResourceRefresh())
            {
                return true;
            }
        }

        return false;
    }

    public async Task<IDisposable> AcquireMutationLockAsync()
    {
        await _variableMutationLock.WaitAsync().ConfigureAwait(false);
        // The semaphore is held until the caller disposes the returned handle.
        return new MutationLock(_variableMutationLock);
    }

    internal sealed class VariableRefreshScope : IDisposable
    {
        private readonly VariableRefreshCoordinator _coordinator;
        private readonly bool _initialSync;
        /// <summary>
        /// Guards _disposed and the two flags so a request cannot land on a scope after Dispose has
        /// read them.
        /// </summary>
        private readonly object _sync = new();
        private bool _disposed;

        public VariableRefreshScope(VariableRefreshCoordinator coordinator, bool initialSync, VariableRefreshScope? previous)
        {
            _coordinator = coordinator;
            _initialSync = initialSync;
            Previous = previous;
        }

        public VariableRefreshScope? Previous { get; }
        /// <summary>
        /// Set during Dispose only when an outer open scope accepted this scope's flags. The owner
        /// then leaves acting on them to that outer scope.
        /// </summary>
        public bool IsNested { get; private set; }
        public bool RefreshResources { get; private set; }
        public bool RefreshSecrets { get; private set; }

        public void RequireResourceRefresh()
        {
            if (!TryRequireResourceRefresh())
            {
                throw new InvalidOperationException("The variable configuration refresh has ended.");
            }
        }

        public void RequireSecretRefresh()
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    throw new InvalidOperationException("The variable configuration refresh has ended.");
                }

                RefreshSecrets = true;
            }
        }

        public void Dispose()
        {
            bool refreshResources;
            bool refreshSecrets;

            lock (_sync)
            {
                if (_disposed)
                {
                    // A second Dispose is a no-op.
                    return;
                }

                _disposed = true;
                // The flags are copied under this scope's lock and merged outside it, so this lock
                // and an outer scope's lock are never held together.
                refreshResources = RefreshResources;
                refreshSecrets = RefreshSecrets;
            }

            // Already-disposed outer scopes reject the merge and are skipped. If none accepts,
            // IsNested stays false and this scope's owner must act on its own flags.
            for (var scope = Previous; scope != null; scope = scope.Previous)
            {
                if (scope.TryMerge(refreshResources, refreshSecrets))
                {
                    IsNested = true;
                    break;
                }
            }

            // The previous scope is restored even if it has already ended.
            _coordinator._currentScope.Value = Previous;
        }

        internal bool TryRequireResourceRefresh()
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return false;
                }

                // During initial sync the request is accepted but no resource refresh is recorded.
                if (!_initialSync)
                {
                    RefreshResources = true;
                }

                return true;
            }
        }

        private bool TryMerge(bool refreshResources, bool refreshSecrets)
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return false;
                }

                // An outer scope in initial sync drops a merged resource request but still takes
                // secret requests.
                if (refreshResources && !_initialSync)
                {
                    RefreshResources = true;
                }

                RefreshSecrets |= refreshSecrets;
                return true;
            }
        }
    }

    private sealed class MutationLock : IDisposable
    {
        private SemaphoreSlim? _semaphore;

        public MutationLock(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
        }

        public void Dispose()
        {
            // Interlocked.Exchange clears the field before releasing, so repeated or concurrent
            // Dispose calls release the semaphore only once.
            Interlocked.Exchange(ref _semaphore, null)?.Release();
        }
    }
}
