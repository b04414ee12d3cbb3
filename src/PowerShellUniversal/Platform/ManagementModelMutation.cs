/*
 * Serializes management state changes process-wide through one static semaphore, with an
 * AsyncLocal marker so nested calls made from inside an owned transition run without waiting on
 * the gate again. The synchronous and asynchronous entry points share that gate and marker, and
 * the non-generic overloads wrap their work to reuse the generic paths. The configuration-aware
 * variants keep a fixed acquisition order: configuration scope outside, writer gate inside.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal.Platform
{
    /// <summary>Serializes management state transitions through a single writer gate.</summary>
    public static class ManagementModelMutation
    {
        /// <summary>Runs work under the writer gate; work already inside an owned transition runs directly.</summary>
        public static T Run<T>(Func<T> work)
        {
            if (work is null) throw new ArgumentNullException(nameof(work));
            // The semaphore is not reentrant, so without this check a nested call from the current
            // gate holder would block on itself forever.
            if (Current.Value?.Active == true) return work();
            Gate.Wait();
            var ownership = new Ownership();
            var previous = Current.Value;
            Current.Value = ownership;
            try { return work(); }
            finally
            {
                // Clearing Active matters because AsyncLocal values flow into tasks started by
                // work; any such task that outlives this call still sees this marker but no longer
                // bypasses the gate.
                ownership.Active = false;
                Current.Value = previous;
                Gate.Release();
            }
        }

        public static void Run(Action work)
        {
            if (work is null) throw new ArgumentNullException(nameof(work));
            Run(() => { work(); return true; });
        }

        /// <summary>Allows one asynchronous state transition at a time.</summary>
        public static async Task<T> RunAsync<T>(Func<Task<T>> work, CancellationToken cancellationToken = default)
        {
            if (work is null) throw new ArgumentNullException(nameof(work));
            cancellationToken.ThrowIfCancellationRequested();
            if (Current.Value?.Active == true) return await work().ConfigureAwait(false);
            // If cancelled while waiting, this throws before the gate is taken, so the finally
            // block never releases a slot this call does not hold; the token is not passed on to
            // work itself.
            await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            var ownership = new Ownership();
            var previous = Current.Value;
            Current.Value = ownership;
            try { return await work().ConfigureAwait(false); }
            finally
            {
                ownership.Active = false;
                Current.Value = previous;
                Gate.Release();
            }
        }

        public static Task RunAsync(Func<Task> work, CancellationToken cancellationToken = default)
        {
            if (work is null) throw new ArgumentNullException(nameof(work));
            return RunAsync(async () => { await work().ConfigureAwait(false); return true; }, cancellationToken);
        }

        /// <summary>Acquires the configuration scope first, then the management writer gate.</summary>
        public static Task<T> RunWithConfigurationAsync<T>(Func<Task<T>> work, CancellationToken cancellationToken = default)
        {
            if (work is null) throw new ArgumentNullException(nameof(work));
            // A caller that holds the gate but not the configuration scope would take the scope
            // inside the gate, inverting the lock order, so this fails fast instead.
            if (Current.Value?.Active == true && !ConfigurationScope.IsOwned)
                throw new InvalidOperationException("The configuration scope must be acquired before the management writer gate.");
            return ConfigurationScope.RunAsync(() => RunAsync(work, cancellationToken), cancellationToken);
        }

        public static Task RunWithConfigurationAsync(Func<Task> work, CancellationToken cancellationToken = default)
        {
            if (work is null) throw new ArgumentNullException(nameof(work));
            return RunWithConfigurationAsync(async () => { await work().ConfigureAwait(false); return true; }, cancellationToken);
        }

        private static readonly SemaphoreSlim Gate = new(1, 1);
        private static readonly AsyncLocal<Ownership?> Current = new();
        private sealed class Ownership { public volatile bool Active = true; }
    }
}
