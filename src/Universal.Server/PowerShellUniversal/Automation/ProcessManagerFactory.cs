/*
 * Keeps a thread-safe registry of child processes keyed by integer id. Lookups by id return null
 * when nothing is registered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace PowerShellUniversal.Automation
{
    public class ProcessManagerFactory : IProcessManagerFactory
    {
        private readonly ConcurrentDictionary<int, IChildProcess> _childProcesses = new ConcurrentDictionary<int, IChildProcess>();

        public void Register(int id, IChildProcess process)
        {
            // On a duplicate id the first registration is kept, and the failed add is ignored.
            _childProcesses.TryAdd(id, process);
        }

        public void Unregister(int id)
        {
            // Removing an id that is not registered does nothing.
            _childProcesses.TryRemove(id, out var childProcess);
        }

        public IChildProcess Retrieve(int processId)
        {
            return _childProcesses.GetValueOrDefault(processId);
        }

        public IEnumerable<IChildProcess> Retrieve(string environment)
        {
            throw new NotSupportedException();
        }
    }
}
