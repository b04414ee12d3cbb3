/*
 * Records configuration changes from the file system, the server and git sync, and keeps their
 * history. Pending changes are grouped, so each group can be reloaded or ignored by its key.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    public interface IConfigurationChangeTracker
    {
        IReadOnlyCollection<ConfigurationChangeRecord> GetHistory();

        IReadOnlyCollection<ConfigurationChangeGroup> GetPendingGroups();

        int GetPendingGroupCount();

        Task TrackFileSystemChangeAsync(string relativePath, string sha, bool autoReloadEnabled, CancellationToken cancellationToken = default);

        /// <summary>
        /// Batch form of TrackFileSystemChangeAsync; each change is a tuple of a relative path and
        /// a sha.
        /// </summary>
        Task TrackFileSystemChangesAsync(IEnumerable<(string RelativePath, string Sha)> changes, bool autoReloadEnabled, CancellationToken cancellationToken = default);

        /// <summary>
        /// sha defaults to null when it is omitted.
        /// </summary>
        Task TrackServerChangeAsync(string path, string sha = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Overload that adds matchAnySha; here sha has no default.
        /// </summary>
        Task TrackServerChangeAsync(string path, string sha, bool matchAnySha, CancellationToken cancellationToken = default);

        Task TrackGitSyncChangeAsync(string path, CancellationToken cancellationToken = default);

        Task ReloadGroupAsync(string groupKey, CancellationToken cancellationToken = default);

        Task IgnoreGroupAsync(string groupKey, CancellationToken cancellationToken = default);
    }
}
