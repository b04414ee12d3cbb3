/*
 * Serializes async work per string key, with keys compared without regard to case. Each key gets a
 * one-slot semaphore that lives only while callers hold or wait on it. A reference count guarded
 * by _sync creates the entry on first use and removes and disposes it when the last caller leaves.
 */
namespace PowerShellUniversal.Intelligence.Agent
{
    internal sealed class AsyncKeyedLock
    {
        /// <summary>
        /// The result-less overload wraps the action so that it returns true and reuses the generic
        /// path.
        /// </summary>
        public System.Threading.Tasks.Task RunAsync(string key, System.Func<System.Threading.Tasks.Task> action, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            return this.RunAsync(key, async () => {
                await action();
                return true;
            }, cancellationToken);
        }

        public async System.Threading.Tasks.Task<T> RunAsync<T>(string key, System.Func<System.Threading.Tasks.Task<T>> action, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            AsyncKeyedLock.Entry entry;
            lock (this._sync)
            {
                if (!this._entries.TryGetValue(key, out entry))
                {
                    entry = new AsyncKeyedLock.Entry();
                    _entries.Add(key, entry);
                }
                // The count rises before waiting, so the entry cannot be removed while this caller
                // is queued on it.
                entry.References++;
            }
            try
            {
                // If the wait is cancelled, the inner finally is skipped, so no Release happens
                // without an acquire, but the outer finally still drops the reference.
                await entry.Gate.WaitAsync(cancellationToken);
                try
                {
                    return await action();
                }
                finally
                {
                    entry.Gate.Release();
                }
            }
            finally
            {
                lock (this._sync)
                {
                    // Example: callers using "job" and "JOB" share one entry, so the count goes to
                    // 2. The second waits, and when both finish the count reaches 0 and the entry
                    // is removed and its semaphore disposed.
                    if (--entry.References == 0)
                    {
                        this._entries.Remove(key);
                        entry.Gate.Dispose();
                    }
                }
            }
        }

        readonly System.Collections.Generic.Dictionary<string, AsyncKeyedLock.Entry> _entries = new System.Collections.Generic.Dictionary<string, AsyncKeyedLock.Entry>(System.StringComparer.OrdinalIgnoreCase);

        readonly object _sync = new object();
        private sealed class Entry
        {
            public int References
            {
                get;
                set;
            }

            public System.Threading.SemaphoreSlim Gate
            {
                get;
            } = new System.Threading.SemaphoreSlim(1, 1);
        }
    }
}
