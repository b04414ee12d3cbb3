/*
 * Internal Git sync contract extending the public one with a Sync call, the sync behavior, an
 * enabled flag, and cancellation for a named node.
 */
using System.Threading.Tasks;
using PowerShellUniversal;

namespace UniversalAutomation
{
    public interface IGitSyncService : IPublicGitSyncService
    {
        /// <summary>
        /// force and throwOnFailure both default to false.
        /// </summary>
        Task Sync(bool force = false, bool throwOnFailure = false);

        GitSyncBehavior Behavior { get; }

        bool IsEnabled { get; }

        void Cancel(string node);
    }
}
