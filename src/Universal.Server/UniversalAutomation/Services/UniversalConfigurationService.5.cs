/*
 * Copies and deletes configuration files or folders for a named user, each inside an audit scope
 * and a fresh dependency-injection scope from which the git and sync services are taken. When
 * configuration file sync is enabled, the work goes to that sync service. Otherwise the method
 * takes file access locks, changes the disk itself and, in repository-first git mode, stages and
 * commits the change. Items that fall inside the repository directory are tracked and announced
 * through a change notification at the end.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using PowerShellUniversal;
using AntDesign;
using UniversalAutomation.Extensions;
using Universal.Server.Utilities;

namespace UniversalAutomation.Services
{
    public partial class UniversalConfigurationService : IUniversalConfigurationService
    {
        /// <summary>
        /// Both request paths must be non-blank; each empty or whitespace path raises an
        /// ArgumentException carrying only the property name.
        /// </summary>
        public async System.Threading.Tasks.Task CopyFileSystemItemAsync(ConfigurationMoveRequest request, string username, string rootPath)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            if (string.IsNullOrWhiteSpace(request.SourcePath))
            {
                throw new ArgumentException(nameof(request.SourcePath));
            }

            if (string.IsNullOrWhiteSpace(request.DestinationPath))
            {
                throw new ArgumentException(nameof(request.DestinationPath));
            }

            using var users = BeginFileOperationAuditScope(username, "copy-file-system-item", $"{request.SourcePath} -> {request.DestinationPath}");
            using var scope = _serviceProvider.CreateScope();
            var git = scope.ServiceProvider.GetRequiredService<IGitService>();
            var gitSettings = scope.ServiceProvider.GetRequiredService<IGitSettingsService>();
            var gitSync = scope.ServiceProvider.GetRequiredService<IGitSyncService>();

            // Both paths are resolved against rootPath, which may be null.
            var sourceFullPath = ResolveTransferPath(request.SourcePath, rootPath);
            var destinationFullPath = ResolveTransferPath(request.DestinationPath, rootPath);
            // Only a caller-supplied root triggers the tree check, and it checks the source alone.
            if (rootPath != null)
            {
                ValidateTransferTree(rootPath, sourceFullPath);
            }

            // trackChange is true only when the destination lies inside the repository directory;
            // the contained path it outputs is discarded.
            var trackChange = FileUtilities.TryResolveContainedPath(
                GetRepositoryDirectory(),
                destinationFullPath,
                out _);

            // The comparison ignores case, so resolved paths such as Scripts\a.ps1 and
            // scripts\A.ps1 count as the same item and throw.
            if (sourceFullPath.Equals(destinationFullPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Source and destination paths must be different.");
            }

            // Computed before branching because the commit message needs it.
            var repositoryRelativeDestination = GetRepositoryRelativePath(destinationFullPath);
            var repositorySync = scope.ServiceProvider.GetRequiredService<IConfigurationFileSync>();

            // With sync on, tracking, git commits and change recording are left to the sync
            // service.
            if (repositorySync.Enabled)
            {
                await repositorySync.MoveAsync(sourceFullPath, destinationFullPath, request.Overwrite, true);
            }
            else
            {
                // Both paths stay locked until this else block ends and the lock set is disposed.
                using var sourceDestinationLocks = await AcquireFileAccessLocksAsync(new[] { sourceFullPath, destinationFullPath });
                // The synchronous copy runs on a thread-pool thread so the caller is not blocked.
                await System.Threading.Tasks.Task.Run(() => _configService.CopyFileSystemItem(sourceFullPath, destinationFullPath, request.Overwrite));

                if (trackChange && gitSync.IsEnabled)
                {
                    // Settings with no computer name are read; a null result or any mode other
                    // than RepositoryFirst skips the commit.
                    var settings = gitSettings.GetSettingsForComputer(null);
                    if (settings?.Mode == GitMode.RepositoryFirst)
                    {
                        git.Stage(repositoryRelativeDestination);
                        git.Commit($"Copied: {GetRepositoryRelativePath(sourceFullPath)} -> {repositoryRelativeDestination}", username);
                    }
                }

                if (trackChange)
                {
                    await _configurationChangeTracker.TrackServerChangeAsync(destinationFullPath);
                }
            }

            // Runs after either branch, so tracked destinations are announced even when sync did
            // the work.
            if (trackChange)
            {
                await NotifyFileSystemItemChangedAsync(destinationFullPath);
            }
        }

        /// <summary>
        /// Unlike the copy method, path gets no null or blank check before resolution.
        /// </summary>
        public async System.Threading.Tasks.Task DeleteFileSystemItemAsync(string path, string username, string rootPath)
        {
            using var users = BeginFileOperationAuditScope(username, "delete-file-system-item", path);
            using var scope = _serviceProvider.CreateScope();
            var git = scope.ServiceProvider.GetRequiredService<IGitService>();
            var gitSettings = scope.ServiceProvider.GetRequiredService<IGitSettingsService>();
            var gitSync = scope.ServiceProvider.GetRequiredService<IGitSyncService>();
            // With no root, the path resolves as a configuration file path. With a root, rootPath
            // is first resolved inside the repository directory, then path inside that result.
            var fullName = rootPath == null ? ResolveConfigurationFilePath(path, false) : FileSystemPathUtilities.ResolveUnlinkedContainedPath(FileSystemPathUtilities.ResolveUnlinkedContainedPath(_configService.RepositoryDirectory, rootPath), path);
            // Tracked only when the repository directory's URI is a base of the item's URI.
            var trackChange = new Uri(GetRepositoryDirectory()).IsBaseOf(new Uri(fullName));
            var repositoryRelativePath = GetRepositoryRelativePath(fullName);
            var repositorySync = scope.ServiceProvider.GetRequiredService<IConfigurationFileSync>();

            // Delegates only tracked items; untracked ones are deleted locally even when sync is
            // enabled.
            if (repositorySync.Enabled && trackChange)
            {
                await repositorySync.DeleteAsync(fullName);
            }
            else
            {
                using var deleteLocks = await AcquireFileAccessLocksAsync(new[] { fullName });

                // Files are checked before directories; a path matching neither ends in the
                // ArgumentException below.
                if (System.IO.File.Exists(fullName))
                {
                    await _fileService.DeleteFileAsync(fullName);
                    if (trackChange && gitSync.IsEnabled)
                    {
                        var settings = gitSettings.GetSettingsForComputer(null);
                        if (settings?.Mode == GitMode.RepositoryFirst)
                        {
                            git.Stage(repositoryRelativePath);
                            git.Commit($"Deleted: {repositoryRelativePath}", username);
                        }
                    }
                }
                else if (Directory.Exists(fullName))
                {
                    // Directory removal runs on a thread-pool thread while the lock is held.
                    await System.Threading.Tasks.Task.Run(() => _configService.DeleteDirectory(fullName));
                    if (trackChange && gitSync.IsEnabled)
                    {
                        var settings = gitSettings.GetSettingsForComputer(null);
                        if (settings?.Mode == GitMode.RepositoryFirst)
                        {
                            git.Stage(repositoryRelativePath);
                            git.Commit($"Deleted: {repositoryRelativePath}", username);
                        }
                    }
                }
                else
                {
                    throw new ArgumentException(nameof(path));
                }
            }

            // Notification happens for tracked items whichever branch performed the delete.
            if (trackChange)
            {
                await NotifyFileSystemItemChangedAsync(fullName);
            }
        }
    }
}
