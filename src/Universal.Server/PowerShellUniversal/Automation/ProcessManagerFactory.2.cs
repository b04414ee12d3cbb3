/*
 * Keeps a thread-safe registry of child processes keyed by integer id. Register keeps the first
 * entry for an id and ignores later ones, Unregister of an unknown id does nothing, and Retrieve
 * by id returns null when the id is absent.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;
using System.Linq.Expressions;
using PowerShellUniversal.Hubs;

namespace PowerShellUniversal.Automation
{
    public class ProcessManagerFactory : IProcessManagerFactory
    {
        private readonly ConcurrentDictionary<int, IChildProcess> _childProcesses = new ConcurrentDictionary<int, IChildProcess>();

        public void Register(int id, IChildProcess process)
        {
            _childProcesses.TryAdd(id, process);
        }

        public void Unregister(int id)
        {
            _childProcesses.TryRemove(id, out var _);
        }

        public IChildProcess Retrieve(int processId)
        {
            return _childProcesses.GetValueOrDefault(processId);
        }

        public IEnumerable<IChildProcess> Retrieve(string environment)
        {
            throw new NotImplementedException();
        }
    }
}
