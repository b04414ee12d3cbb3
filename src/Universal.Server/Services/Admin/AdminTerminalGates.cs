using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Universal.Server.Services.Admin;

/// <summary>
/// Per-session and process-wide gates for Admin terminal. Each session
/// id gets its own single-entry gate; a separate process-wide gate
/// guards mutations.
/// </summary>
internal sealed class AdminTerminalGates
{
    /// <summary>
    /// Ordinal comparison keeps ids differing only in case or culture on separate gates; entries
    /// are never removed, so the dictionary grows per id.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _sessions =
        new(StringComparer.Ordinal);

    /// <summary>
    /// GetOrAdd may build a throwaway semaphore under a race, but callers always get the one
    /// stored.
    /// </summary>
    internal SemaphoreSlim Session(string id) =>
        _sessions.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));

    internal SemaphoreSlim Mutations { get; } = new(1, 1);
}
