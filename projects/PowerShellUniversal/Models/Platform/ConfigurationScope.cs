using System;
using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal.Platform
{
    /// <summary>
    /// Serializes changes to the configuration: one flow at a time holds the scope. Work started
    /// while the flow already holds it runs directly, so nested calls do not wait on themselves.
    /// It is taken before the management writer gate (see ManagementModelMutation).
    /// </summary>
    public static class ConfigurationScope
    {
        private static readonly SemaphoreSlim Gate = new(1, 1);
        private static readonly AsyncLocal<Ownership> Current = new();

        /// <summary>
        /// True when the calling flow holds the scope.
        /// </summary>
        public static bool IsOwned => Current.Value?.Active == true;

        public static async Task<T> RunAsync<T>(Func<Task<T>> work, CancellationToken cancellationToken = default)
        {
            if (work is null) throw new ArgumentNullException(nameof(work));
            cancellationToken.ThrowIfCancellationRequested();
            if (IsOwned) return await work().ConfigureAwait(false);
            await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            var ownership = new Ownership();
            var previous = Current.Value;
            Current.Value = ownership;
            try { return await work().ConfigureAwait(false); }
            finally
            {
                // Flows that captured this ownership lose it once the work ends.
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

        private sealed class Ownership { public volatile bool Active = true; }
    }
}
