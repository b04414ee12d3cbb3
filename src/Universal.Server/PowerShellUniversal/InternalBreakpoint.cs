/*
 * Pairs a breakpoint with two semaphores that start at zero with a maximum of one, so each Wait
 * blocks until the other side releases once.
 */
using System.Threading;

namespace PowerShellUniversal
{
    internal class InternalBreakpoint
    {
        public InternalBreakpoint(PSUBreakpoint breakpoint)
        {
            Breakpoint = breakpoint;
            BreakpointHit = new SemaphoreSlim(0, 1);
            DebugResult = new SemaphoreSlim(0, 1);
        }

        public PSUBreakpoint Breakpoint { get; set; }

        public SemaphoreSlim BreakpointHit { get; set; }

        public SemaphoreSlim DebugResult { get; set; }
    }
}
