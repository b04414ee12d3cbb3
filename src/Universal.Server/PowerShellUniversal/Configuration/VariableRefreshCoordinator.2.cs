/*
 * Tracks nested variable-configuration refreshes for each asynchronous flow and serializes
 * variable changes. BeginScope pushes a scope onto an AsyncLocal chain, and disposing that scope
 * restores its Previous scope. While a scope is open, requests for resource and secret refreshes
 * set flags on it. On disposal a scope folds its flags into the nearest ancestor that is still
 * open and marks itself nested. A separate one-slot semaphore, returned as a disposable, gives
 * callers exclusive access across awaits.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal.Configuration
{
    [Service(typeof(VariableRefreshCoordinator), ServiceLifetime.Singleton, false)]
    public sealed class VariableRefreshCoordinator
    {
        /// <summary>
        /// AsyncLocal keeps the current scope per logical call flow, so concurrent refreshes on
        /// this singleton don't see each other's scopes.
        /// </summary>
        private readonly AsyncLocal<VariableRefreshScope?> _currentScope = new();
        private readonly SemaphoreSlim _variableMutationLock = new(1, 1);

        internal VariableRefreshScope BeginScope(bool initialSync)
        {
            var scope = new VariableRefreshScope(this, initialSync, _currentScope.Value);
            _currentScope.Value = scope;
            return scope;
        }

        internal VariableRefreshScope Current =>
            _currentScope.Value ?? throw new InvalidOperationException("No variable configuration refresh is active.");

        /// <summary>
        /// Walks outward from the innermost scope and stops at the first one not yet disposed.
        /// Returns false only when no open scope exists in this flow.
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

        /// <summary>
        /// Waits asynchronously for the single slot. The caller releases it by disposing the
        /// returned object.
        /// </summary>
        public async Task<IDisposable> AcquireMutationLockAsync()
        {
            await _variableMutationLock.WaitAsync().ConfigureAwait(false);
            return new MutationLock(_variableMutationLock);
        }

        internal sealed class VariableRefreshScope : IDisposable
        {
            private readonly VariableRefreshCoordinator _coordinator;
            private readonly bool _initialSync;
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
            /// Set during Dispose when an open ancestor took over this scope's flags.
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

                // The flags are copied under the lock, so a request racing with disposal either
                // lands before the copy or fails afterwards.
                lock (_sync)
                {
                    if (_disposed)
                    {
                        return;
                    }

                    _disposed = true;
                    refreshResources = RefreshResources;
                    refreshSecrets = RefreshSecrets;
                }

                // Example: an inner scope with RefreshSecrets set is disposed inside an open outer
                // scope. The outer scope gains RefreshSecrets and the inner scope's IsNested
                // becomes true. Ancestors that are already disposed are skipped.
                for (var scope = Previous; scope != null; scope = scope.Previous)
                {
                    if (scope.TryMerge(refreshResources, refreshSecrets))
                    {
                        IsNested = true;
                        break;
                    }
                }

                // Scopes are expected to be disposed in reverse order of BeginScope within a flow,
                // because this resets the current scope to Previous regardless of what is current
                // now.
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

                    // During an initial sync the request is accepted but not recorded. True is
                    // still returned, so the request counts as handled.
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

                    // An initial-sync ancestor absorbs a resource request without flagging it, the
                    // same as TryRequireResourceRefresh does. Secret requests are merged in every
                    // case.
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
                // Only the first Dispose gets the semaphore back from Exchange, so a second
                // Dispose cannot release the slot twice.
                Interlocked.Exchange(ref _semaphore, null)?.Release();
            }
        }
    }
}
