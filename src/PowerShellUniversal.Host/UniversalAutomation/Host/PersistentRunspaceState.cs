/*
 * Keeps one invocation-state object per runspace id, created on first request and returned by
 * later lookups from any thread.
 */
using System.Collections.Concurrent;

namespace UniversalAutomation.Host
{
    public sealed class PersistentRunspaceState
    {
        private readonly ConcurrentDictionary<int, PersistentRunspaceInvocationState> _states = new();

        public PersistentRunspaceInvocationState Get(int runspaceId)
        {
            return _states.GetOrAdd(runspaceId, _ => new PersistentRunspaceInvocationState());
        }
    }
}
