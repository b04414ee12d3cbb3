/*
 * Contract with one operation that hands over a collection of system events.
 */
using System.Collections.Generic;

namespace PowerShellUniversal
{
    public interface ISystemEventService
    {
        void SetEvents(IEnumerable<SystemEvent> events);
    }
}
