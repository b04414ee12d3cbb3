/*
 * Creates an empty file or directory for the given item, resolving its path inside the supplied
 * root or, when no root is given, as a configuration file path. When configuration file sync is
 * enabled, the item is created through that sync and the method returns early, with no locks,
 * change tracking, git or notification. Otherwise the item is created under file access locks. A
 * new file inside the repository directory is tracked and may be committed to git, and any
 * contained item raises a change notification.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using UniversalAutomation;
using Universal.Server.Utilities;

namespace UniversalAutomation.Services
{
    public partial class UniversalConfigurationService : IUniversalConfigurationService
    {
        /// <summary>Creates an empty file or directory at the resolved path and, when it lies in the repository, records and announces the change.</summary>
        private async Task<string> CreateResolvedFileSystemItemCore(PowerShellUniversal.FileSystemItem item, string? rootPath, string username)
        {
            // The scope is disposed when the method returns, so every service resolved from it
            // lives only for this call.
            using var scope = this._serviceProvider.CreateScope();
            var gitService = scope.ServiceProvider.GetRequiredService<IGitService>();
            var gitSettingsService = scope.ServiceProvider.GetRequiredService<PowerShellUniversal.IGitSettingsService>();
            var gitSyncService = scope.ServiceProvider.GetRequiredService<IGitSyncService>();

            if (item == null)
                throw new ArgumentNullException(nameof(item));

            // Forward slashes become the platform separator before resolution, so "a/b.ps1" on
            // Windows becomes "a\b.ps1".
            var normalized = item.FullName.Replace('/', Path.DirectorySeparatorChar);
            normalized = rootPath != null
                ? FileSystemPathUtilities.ResolveUnlinkedContainedPath(rootPath, normalized)
                : this.ResolveConfigurationFilePath(normalized, false);

            // Only whether the path lies in the repository directory is kept; it decides the
            // tracking, commit and notification steps below.
            var hasContainedPath = FileUtilities.TryResolveContainedPath(
                this.GetRepositoryDirectory(), normalized, out _);
            var repositoryRelativePath = this.GetRepositoryRelativePath(normalized);
            string? emptyETag = null;
            var configurationFileSync = scope.ServiceProvider.GetRequiredService<IConfigurationFileSync>();

            if (configurationFileSync.Enabled)
            {
                var relativeConfigurationPath = configurationFileSync.GetRelativePath(normalized);

                if (item.IsLeaf)
                {
                    if (File.Exists(normalized))
                    {
                        throw new ArgumentException("fullName");
                    }

                    await configurationFileSync.WriteAsync(normalized, Array.Empty<byte>());
                    // The ETag is computed from the empty string, which matches the zero bytes
                    // just written.
                    return ConfigurationChangeHash.ComputeETag(string.Empty);
                }
                else
                {
                    Directory.CreateDirectory(normalized);
                    return null!;
                }
            }

            // The lock stays held until the method returns, so it covers creation, tracking, the
            // git commit and the notification.
            using var fileAccessLock = await this.AcquireFileAccessLocksAsync(normalized);

            if (item.IsLeaf)
            {
                var newFileInfo = new FileInfo(normalized);

                // A null directory makes the comparison null rather than false, so no directory is
                // created.
                if (newFileInfo.Directory?.Exists == false)
                    newFileInfo.Directory.Create();

                if (newFileInfo.Exists)
                {
                    throw new ArgumentException("fullName");
                }

                // Create returns an open stream; disposing it at once leaves a zero-byte file and
                // releases the handle.
                newFileInfo.Create().Dispose();

                if (hasContainedPath)
                {
                    this.AdvanceFileWriteGeneration(normalized);
                    await this._configurationChangeTracker.TrackServerChangeAsync(
                        normalized, ConfigurationChangeHash.ComputeSha(string.Empty));
                }

                emptyETag = ConfigurationChangeHash.ComputeETag(string.Empty);

                // A commit needs a contained path, enabled git sync and Repository mode, and its
                // message is built from the repository-relative path.
                if (hasContainedPath && gitSyncService.IsEnabled && gitSettingsService.GetSettingsForComputer(null)?.Mode == GitMode.Repository)
                {
                    gitService.Stage(repositoryRelativePath);
                    gitService.Commit($"Added: {repositoryRelativePath}", username);
                }
            }
            else
            {
                var info = new DirectoryInfo(normalized);

                if (info.Exists)
                {
                    throw new ArgumentException("fullName");
                }

                info.Create();

                // Directories advance the write generation even outside the repository, but they
                // are never tracked or committed.
                this.AdvanceFileWriteGeneration(normalized);
            }

            if (hasContainedPath)
            {
                await this.NotifyFileSystemItemChangedAsync(normalized);
            }

            // emptyETag is only set for files, so a directory yields null here.
            return emptyETag!;
        }
    }
}
