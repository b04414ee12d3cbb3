/*
 * Git-branch filtering. Each Filter overload returns the allowed subset for one item type, and
 * IsAllowed answers for a branch list or for a single endpoint, dashboard or schedule.
 */
using System.Collections.Generic;

namespace PowerShellUniversal.Platform;

public interface IGitBranchFilterService
{
    IEnumerable<PortalPage> Filter(IEnumerable<PortalPage> pages);
    IEnumerable<Script> Filter(IEnumerable<Script> scripts);
    IEnumerable<Schedule> Filter(IEnumerable<Schedule> scripts);
    IEnumerable<Dashboard> Filter(IEnumerable<Dashboard> scripts);
    IEnumerable<PortalComponent> Filter(IEnumerable<PortalComponent> scripts);
    IEnumerable<Endpoint> Filter(IEnumerable<Endpoint> scripts);
    bool IsAllowed(IEnumerable<string> branches);
    bool IsAllowed(Endpoint item);
    bool IsAllowed(Dashboard item);
    bool IsAllowed(Schedule item);
}
