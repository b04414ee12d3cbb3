/*
 * Wraps MiniProfiler so callers can nest timed steps while Enabled is true; when it is false, Step
 * returns null. The first Step on an instance starts a new MiniProfiler session and returns a root
 * wrapper, and the instance keeps that session. Later Step calls on the instance or on a returned
 * wrapper open child timings in the same session. Disposing a wrapper stops its own timing if it
 * has one; otherwise it stops the whole session and keeps the results.
 */
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Diagnostics;
using PowerShellUniversal.Interfaces;
using StackExchange.Profiling;

namespace PowerShellUniversal.Diagnostics
{
    [Service(typeof(IProfiler), ServiceLifetime.Transient)]
    public class Profiler : IProfiler
    {
        MiniProfiler? _profiler;
        Timing? _timing;

        public Profiler()
        {

        }

        private Profiler(Timing timing, MiniProfiler profiler)
        {
            _timing = timing;
            _profiler = profiler;
        }

        private Profiler(string name)
        {
            _profiler = new MiniProfiler(name, MiniProfiler.DefaultOptions);
        }

        public bool Enabled
        {
            get;
            set;
        }

        public IProfiler? Step(string name)
        {
            if (!Enabled)
                return null;

            if (_profiler is null)
            {
                var root = new Profiler(name) { Enabled = true };
                _profiler = root._profiler;
                return root;
            }
            else if (_profiler is not null)
            {
                var timing = _profiler.Step(name);

                return new Profiler(timing, _profiler) { Enabled = true };
            }

            return null;
        }

        public void Dispose()
        {
            if (_timing is not null)
            {
                _timing.Stop();
                _timing = null;
            }
            else
            {
                _profiler?.Stop(false);
                _profiler = null;
            }
        }
    }
}
