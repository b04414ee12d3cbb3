/*
 * Internal git sync contract. Sync takes force and throwOnFailure, both false by default; the
 * contract also exposes behavior and enabled flags and per-node cancellation.
 */
using System.Threading.Tasks;
using PowerShellUniversal;
using PowerShellUniversal.Utilities;

namespace UniversalAutomation;

public interface IGitSyncService : IPublicGitSyncService
{
    Task Sync(bool force = false, bool throwOnFailure = false);

    GitSyncBehavior Behavior { get; }
    
    bool IsEnabled { get; }
    
    void Cancel(string node);
}
