/*
 * Disposable profiler with an enabled switch, where Step returns another IProfiler for a named
 * step.
 */
using System;

namespace PowerShellUniversal.Interfaces
{
    public interface IProfiler : IDisposable
    {
        public bool Enabled { get; set; }

        IProfiler Step(string name);
    }
}
