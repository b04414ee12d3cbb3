/*
 * Declares one operation that hands a collection of system events to an implementation.
 */
using System.Collections.Generic;

namespace PowerShellUniversal
{
    public interface ISystemEventService
    {
        void SetEvents(IEnumerable<SystemEvent> events);
    }
}
