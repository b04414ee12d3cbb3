/*
 * Deletes or moves files and directories for a user, either under the configuration repository or
 * under a root folder inside it, and wraps each operation in an audit scope. When configuration
 * file sync is enabled, the work is handed to that service. Otherwise the method does the
 * filesystem change itself while holding file access locks, advances the write generations of the
 * affected paths, and commits the change to git when git sync is on in Synced mode. Paths inside
 * the repository then raise a change notification.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using PowerShellUniversal;
using Microsoft.Extensions.DependencyInjection;

namespace UniversalAutomation.Services {

    public partial class UniversalConfigurationService : IUniversalConfigurationService {
        public async Task DeleteFileSystemItemAsync(string username, string path, string rootPath = null) {
            using var operationAudit = BeginFileOperationAuditScope(username, "delete-file-system-item", path);
            using var scope = _serviceProvider.CreateScope();
            var gitService = scope.ServiceProvider.GetRequiredService<IGitService>();
            var gitSettingsService = scope.ServiceProvider.GetRequiredService<IGitSettingsService>();
            var gitSyncService = scope.ServiceProvider.GetRequiredService<IGitSyncService>();
            // Without a rootPath, the path is resolved as a configuration file path. With a
            // rootPath, it is resolved inside RepositoryDirectory combined with rootPath.
            var fullName = rootPath == null
                ? ResolveConfigurationFilePath(path)
                : Universal.Server.Utilities.FileSystemPathUtilities.ResolveUnlinkedContainedPath(
                    Path.Combine(_configService.RepositoryDirectory, rootPath), path);
            // Uri.IsBaseOf tells whether the resolved path lies under the repository directory.
            // Despite its name, this flag also controls the sync handoff, the git commit and the
            // final notification.
            var shouldInvalidateWorkflowCache = new Uri(GetRepositoryDirectory()).IsBaseOf(new Uri(fullName));
            var repositoryRelativePath = GetRepositoryRelativePath(fullName);
            var configurationFileSync = scope.ServiceProvider.GetRequiredService<IConfigurationFileSync>();

            // The sync service takes over only for paths inside the repository. Paths outside it
            // are deleted locally even when sync is enabled.
            if (configurationFileSync.Enabled && shouldInvalidateWorkflowCache) {
                await configurationFileSync.DeleteAsync(fullName);
            }
            else {
                // The existence checks and the deletion run under the same lock, so the item
                // cannot change kind or vanish between the check and the delete.
                using (await AcquireFileAccessLocksAsync(new[] { fullName })) {
                    if (File.Exists(fullName)) {
                        await _fileService.DeleteFileAsync(fullName);
                        // The write generation is advanced after the file is gone, so readers
                        // keyed on the old generation see that it changed.
                        AdvanceFileWriteGeneration(fullName);

                        // Git settings are read with a null computer argument. A commit is made
                        // only when the mode is Synced, and it is authored as the requesting user.
                        if (shouldInvalidateWorkflowCache && gitSyncService.IsEnabled) {
                            var gitSettings = gitSettingsService.GetSettingsForComputer(null);

                            if (gitSettings?.Mode == GitMode.Synced) {
                                gitService.Stage(repositoryRelativePath);
                                gitService.Commit($"Deleted: {repositoryRelativePath}", username);
                            }
                        }
                    }
                    else if (Directory.Exists(fullName)) {
                        // The recursive delete runs on the thread pool and removes all of the
                        // directory's contents.
                        await Task.Run(() => Directory.Delete(fullName, true));
                        // includeDescendants is set because every child path was removed along
                        // with the directory.
                        AdvanceFileWriteGeneration(fullName, includeDescendants: true);
                        if (shouldInvalidateWorkflowCache && gitSyncService.IsEnabled) {
                            var gitSettings = gitSettingsService.GetSettingsForComputer(null);

                            if (gitSettings?.Mode == GitMode.Synced) {
                                gitService.Stage(repositoryRelativePath);
                                gitService.Commit($"Deleted: {repositoryRelativePath}", username);
                            }
                        }
                    }
                    else {
                        // A path that is neither a file nor a directory throws here, and the lock
                        // is released as the using block unwinds.
                        throw new ArgumentException("path");
                    }
                }
            }

            // The notification runs after both the sync handoff and a local delete, but only for
            // paths inside the repository.
            if (shouldInvalidateWorkflowCache) {
                await NotifyFileSystemItemChangedAsync(fullName);
            }
        }

        public async Task MoveFileSystemItemAsync(string username, ConfigurationMoveRequest request, string rootPath = null) {
            // A null or blank source or destination throws before any audit scope is opened.
            ArgumentNullException.ThrowIfNull(request);

            if (string.IsNullOrWhiteSpace(request.SourcePath)) {
                throw new ArgumentException(nameof(request.SourcePath));
            }

            if (string.IsNullOrWhiteSpace(request.DestinationPath)) {
                throw new ArgumentException(nameof(request.DestinationPath));
            }

            using var operationAudit = BeginFileOperationAuditScope(
                username,
                "move-file-system-item",
                $"{request.SourcePath} -> {request.DestinationPath}");

            using var scope = _serviceProvider.CreateScope();
            var gitService = scope.ServiceProvider.GetRequiredService<IGitService>();
            var gitSettingsService = scope.ServiceProvider.GetRequiredService<IGitSettingsService>();
            var gitSyncService = scope.ServiceProvider.GetRequiredService<IGitSyncService>();
            var configurationSystemWatcher = scope.ServiceProvider.GetRequiredService<IConfigurationSystemWatcher>();
            // Both paths are resolved against the same optional rootPath.
            var sourceFullPath = ResolveTransferPath(request.SourcePath, rootPath);
            var destinationFullPath = ResolveTransferPath(request.DestinationPath, rootPath);
            if (rootPath != null) {
                // The tree check runs only when a rootPath is given, and it is applied to the
                // source path.
                ValidateTransferTree(rootPath, sourceFullPath);
            }
            // Containment is worked out for each side on its own, because a move can carry an item
            // into or out of the repository.
            var isSourceInRepository = FileUtilities.TryResolveContainedPath(GetRepositoryDirectory(), sourceFullPath, out _);
            var isDestinationInRepository = FileUtilities.TryResolveContainedPath(GetRepositoryDirectory(), destinationFullPath, out _);

            // The comparison ignores case, so moving "a.ps1" to "A.ps1" is skipped entirely. The
            // notification at the end still runs.
            if (!sourceFullPath.Equals(destinationFullPath, StringComparison.OrdinalIgnoreCase)) {
                var repositorySourceRelativePath = GetRepositoryRelativePath(sourceFullPath);
                var repositoryDestinationRelativePath = GetRepositoryRelativePath(destinationFullPath);
                var configurationFileSync = scope.ServiceProvider.GetRequiredService<IConfigurationFileSync>();

                // Unlike delete, the sync handoff here does not depend on either path being inside
                // the repository.
                if (configurationFileSync.Enabled) {
                    await configurationFileSync.MoveAsync(
                        sourceFullPath,
                        destinationFullPath,
                        request.Overwrite);
                }
                else {
                    using (await AcquireFileAccessLocksAsync(new[] { sourceFullPath, destinationFullPath })) {
                        // A null pause is allowed in a using declaration. The watcher is paused
                        // only when the repository is touched, so it does not react to the move
                        // half-way through.
                        using var configurationWatcherPause = isSourceInRepository || isDestinationInRepository
                            ? configurationSystemWatcher.Pause()
                            : null;

                        // This is captured before the move because the source path no longer
                        // exists afterwards.
                        var sourceWasDirectory = Directory.Exists(sourceFullPath);

                        // If the source is neither a directory nor a file, nothing is moved and no
                        // exception is raised.
                        await Task.Run(() => {
                            if (!sourceFullPath.Equals(destinationFullPath, StringComparison.OrdinalIgnoreCase)) {
                                if (Directory.Exists(sourceFullPath)) {
                                    Directory.Move(sourceFullPath, destinationFullPath);
                                }
                                else if (File.Exists(sourceFullPath)) {
                                    // Only file moves honour Overwrite. Directory.Move has no
                                    // overwrite option.
                                    File.Move(sourceFullPath, destinationFullPath, request.Overwrite);
                                }
                            }
                        });

                        if (isSourceInRepository) {
                            AdvanceFileWriteGeneration(sourceFullPath, includeDescendants: sourceWasDirectory);
                        }

                        if (isDestinationInRepository) {
                            AdvanceFileWriteGeneration(destinationFullPath, includeDescendants: sourceWasDirectory);
                        }

                        // Only the sides that lie inside the repository are staged, and both are
                        // recorded in a single commit.
                        if ((isSourceInRepository || isDestinationInRepository) && gitSyncService.IsEnabled) {
                            var gitSettings = gitSettingsService.GetSettingsForComputer(null);

                            if (gitSettings?.Mode == GitMode.Synced) {
                                if (isSourceInRepository) {
                                    gitService.Stage(repositorySourceRelativePath);
                                }

                                if (isDestinationInRepository) {
                                    gitService.Stage(repositoryDestinationRelativePath);
                                }

                                gitService.Commit($"Moved: {repositorySourceRelativePath} -> {repositoryDestinationRelativePath}", username);
                            }
                        }

                        if (isSourceInRepository) {
                            // The source is recorded with no hash and a true flag, after the item
                            // has left that path.
                            await _configurationChangeTracker.TrackServerChangeAsync(sourceFullPath, null, true);
                        }

                        if (isDestinationInRepository) {
                            var changeTracker = _configurationChangeTracker;
                            var destinationPath = destinationFullPath;

                            // A hash is computed only when the destination is a file. For a moved
                            // directory, a null hash is recorded.
                            var sha = File.Exists(destinationFullPath)
                                ? ConfigurationChangeHash.ComputeSha(await File.ReadAllBytesAsync(destinationFullPath))
                                : null;

                            await changeTracker.TrackServerChangeAsync(destinationPath, sha);
                        }
                    }
                }
            }

            // Only one notification is sent. The destination is preferred when both sides are
            // inside the repository.
            if (isDestinationInRepository) {
                await NotifyFileSystemItemChangedAsync(destinationFullPath);
            }
            else if (isSourceInRepository) {
                await NotifyFileSystemItemChangedAsync(sourceFullPath);
            }
        }
    }
}
