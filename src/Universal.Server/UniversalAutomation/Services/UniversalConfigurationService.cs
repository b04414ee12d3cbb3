/*
 * Writes, uploads, copies, moves and deletes configuration files under per-path access locks, then
 * records each change for the rest of the server. After a write inside the repository the code
 * advances that path's write generation. When git sync is enabled in Direct mode it stages and
 * commits the change under the acting user's name. It then reports the change to the change
 * tracker and the notification path. Reconciliation code checks a SyncContext and a list of
 * generation leases under _fileWriteGenerationLock before applying a mutation, so that a mutation
 * based on stale reads can be refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using System.Threading.Tasks;
using BlazorMonaco;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using UniversalAutomation;
using Microsoft.AspNetCore.Components;
using ServerTask = PowerShellUniversal.ServerTask;

namespace UniversalAutomation.Services
{
    public partial class UniversalConfigurationService : IUniversalConfigurationService
    {
        /// <summary>
        /// Returns Written=false only when an optimistic-concurrency check fails; a git failure
        /// after a successful write is returned as GitError rather than thrown, so the caller knows
        /// the file changed and can rethrow with the original stack.
        /// </summary>
        private async Task<(bool Written, ExceptionDispatchInfo? GitError)> WriteConfigurationFileContentAsync(
            string path,
            RadzenTreeItem item,
            string username,
            string expectedETag,
            bool allowCreate,
            string relativePath,
            IGitSyncService gitSyncService,
            PowerShellUniversal.IGitSettingsService gitSettingsService,
            IGitService gitService)
        {
            ExceptionDispatchInfo? gitError = null;
            // The lock is held until the method returns, covering the ETag check, the write, the
            // generation advance and the git commit, so no other locked writer can slip in between
            // check and write.
            using var _ = await AcquireFileAccessLocksAsync(path);
            // An empty or whitespace expectedETag skips the check entirely and the write is
            // unconditional.
            if (!string.IsNullOrWhiteSpace(expectedETag))
            {
                var fileExists = File.Exists(path);
                // A missing file is hashed as empty content, but that value is never compared,
                // because the missing-file branch below accepts only the "missing" token.
                var currentETag = PowerShellUniversal.ConfigurationChangeHash.ComputeETag(fileExists
                    ? await File.ReadAllTextAsync(path)
                    : string.Empty);
                // expectedETag may list several values, e.g. "abc, *" splits into ["abc", "*"];
                // for an existing file any one match is enough, so "*" alone accepts any current
                // content.
                var etags = expectedETag.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                // For a missing file the write proceeds only when allowCreate is true and a token
                // equals "missing" in double quotes; otherwise, e.g. for a stale ETag, nothing is
                // written and (false, null) is returned.
                if (!etags.Any(value => fileExists
                    ? value == "*" || string.Equals(value, currentETag, StringComparison.Ordinal)
                    : allowCreate && value == "\"missing\""))
                    return (false, null);
            }
            // createDirectories is false, so the parent directory must already exist; null content
            // is written as an empty file.
            await _fileService.WriteAllTextAsync(path, item.Content ?? string.Empty, createDirectories: false);
            // Advanced straight after the write and while the lock is still held, so that
            // reconciliation leases taken before this write stop being current.
            AdvanceFileWriteGeneration(path);
            try
            {
                if (gitSyncService.IsEnabled)
                {
                    var gitSettings = await gitSettingsService.GetSettingsForComputerAsync();

                    // Null settings or any mode other than Direct leave the change uncommitted;
                    // the write still counts as done.
                    if (gitSettings?.Mode == PowerShellUniversal.GitMode.Direct)
                    {
                        gitService.Stage(relativePath);
                        gitService.Commit($"Edited: {relativePath}", username);
                    }
                }
            }
            catch (Exception ex)
            {
                gitError = ExceptionDispatchInfo.Capture(ex);
            }

            return (true, gitError);
        }

        /// <summary>
        /// Streams an upload to fullName and returns the byte count written along with any captured
        /// git error; the whole sequence runs under the file's access lock.
        /// </summary>
        private async Task<(long ContentLength, ExceptionDispatchInfo? GitError)> GetFsAccess(
            string fullName,
            string directory,
            Stream content,
            bool overwrite,
            string username,
            string relativePath,
            IGitSyncService gitSyncService,
            PowerShellUniversal.IGitSettingsService gitSettingsService,
            IGitService gitService)
        {
            long contentLength = 0;
            ExceptionDispatchInfo? gitError = null;
            using var _ = await AcquireFileAccessLocksAsync(fullName);
            // Missing parent directories are created, so an upload can target a new folder.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // With overwrite false, FileMode.CreateNew throws an IOException if the file already
            // exists, and nothing is written.
            await using (var fileStream = new FileStream(fullName, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write))
            {
                await content.CopyToAsync(fileStream);
                // Length is read before the stream is disposed, so it equals the bytes copied into
                // the new or truncated file.
                contentLength = fileStream.Length;
            }

            AdvanceFileWriteGeneration(fullName);

            // The file is reopened for reading so that the SHA is computed over what actually
            // landed on disk, and the tracker receives that hash with the path.
            await using (var fileStream = new FileStream(fullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var hash = PowerShellUniversal.ConfigurationChangeHash.ComputeSha(fileStream);
                await _configurationChangeTracker.TrackServerChangeAsync(fullName, hash);

                // The git step runs while the read stream is still open; its failure is captured,
                // so the upload and tracking are still reported as done.
                try
                {
                    if (gitSyncService.IsEnabled)
                    {
                        var gitSettings = gitSettingsService.GetSettingsForComputer();

                        if (gitSettings?.Mode == PowerShellUniversal.GitMode.Direct)
                        {
                            gitService.Stage(relativePath);
                            gitService.Commit($"Uploaded: {relativePath}", username);
                        }
                    }
                }
                catch (Exception ex)
                {
                    gitError = ExceptionDispatchInfo.Capture(ex);
                }
            }

            return (contentLength, gitError);
        }

        /// <summary>
        /// An empty lease list makes All return true, so the result then depends only on
        /// context.IsCurrent.
        /// </summary>
        private bool IsReconciliationCurrent(SyncContext context, List<FileWriteGenerationLease> leases)
        {
            return context.IsCurrent && leases.All(IsFileWriteGenerationCurrent);
        }

        /// <summary>
        /// A null previous array is treated as empty; previous leases come first, then the new
        /// ones, and all of them are handed to one scope over _activeReadGenerations.
        /// </summary>
        private IDisposable BeginReconciliationGenerationScope(FileWriteGenerationLease[] previous, List<FileWriteGenerationLease> leases)
        {
            return new ReconciliationGenerationScope(_activeReadGenerations, [.. previous ?? Array.Empty<FileWriteGenerationLease>(), .. leases]);
        }

        /// <summary>
        /// The currency check and the mutation run under _fileWriteGenerationLock together, so
        /// another holder of that lock cannot interleave between them. The mutation runs inside the
        /// lock and should stay short. A false result means the mutation was not run.
        /// </summary>
        private bool TryApplyReconciliationMutation(SyncContext context, List<FileWriteGenerationLease> leases, Action mutation)
        {
            lock (_fileWriteGenerationLock)
            {
                if (!IsReconciliationCurrent(context, leases))
                {
                    return false;
                }

                mutation();
                return true;
            }
        }

        /// <summary>
        /// Copies a file or directory. Both paths are resolved against rootPath when it is given,
        /// and the repository follow-up steps run only when the destination lies inside the
        /// repository directory.
        /// </summary>
        public async Task CopyFileSystemItem(PowerShellUniversal.ConfigurationMoveRequest request, string username, string? rootPath = null)
        {
            ArgumentNullException.ThrowIfNull(request);

            if (string.IsNullOrWhiteSpace(request.SourcePath))
            {
                throw new ArgumentException(nameof(request.SourcePath));
            }

            if (string.IsNullOrWhiteSpace(request.DestinationPath))
            {
                throw new ArgumentException(nameof(request.DestinationPath));
            }

            using var __ = BeginFileOperationAuditScope(username, "copy-file-system-item", $"{request.SourcePath} -> {request.DestinationPath}");
            using var _scope = _serviceProvider.CreateScope();
            var gitService = _scope.ServiceProvider.GetRequiredService<IGitService>();
            var gitSettingsService = _scope.ServiceProvider.GetRequiredService<PowerShellUniversal.IGitSettingsService>();
            var _gitSyncService = _scope.ServiceProvider.GetRequiredService<IGitSyncService>();
            var sourceFullPath = ResolveTransferPath(request.SourcePath, rootPath);
            var destinationFullPath = ResolveTransferPath(request.DestinationPath, rootPath);
            // Only the source is checked against the transfer tree here; the destination is only
            // resolved.
            if (rootPath != null)
                ValidateTransferTree(rootPath, sourceFullPath);
            var destinationInRepo = PowerShellUniversal.FileUtilities.TryResolveContainedPath(GetRepositoryDirectory(), destinationFullPath, out var fullyQualifiedGitPath);
            // The comparison ignores case, so "a.ps1" to "A.ps1" is rejected as the same path.
            if (sourceFullPath.Equals(destinationFullPath, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Source and destination paths must be different.");
            var relativeDestination = GetRepositoryRelativePath(destinationFullPath);
            var fileSync = _scope.ServiceProvider.GetRequiredService<PowerShellUniversal.IConfigurationFileSync>();
            // When file sync is enabled the copy is delegated and the method returns at once, so
            // the git, change-tracking and notification steps below are skipped here.
            if (fileSync.Enabled)
            {
                await fileSync.MoveAsync(sourceFullPath, destinationFullPath, request.Overwrite, copy: true);
                return;
            }
            // Both paths are locked for the copy, the generation advance, the commit and the
            // tracking; the notification after this block runs once the locks are released.
            using (var locks = await AcquireFileAccessLocksAsync(sourceFullPath, destinationFullPath))
            {
                // The blocking copy runs on the thread pool. If the source is neither a directory
                // nor a file, the ArgumentException thrown inside surfaces through the await.
                await Task.Run(() =>
                {
                    if (Directory.Exists(sourceFullPath))
                    {
                        _fileService.CopyDirectory(sourceFullPath, destinationFullPath, request.Overwrite);
                    }
                    else if (File.Exists(sourceFullPath))
                    {
                        _fileService.CopyFile(sourceFullPath, destinationFullPath, request.Overwrite);
                    }
                    else
                    {
                        throw new ArgumentException(nameof(request.SourcePath));
                    }
                });
                // Only the destination's generation advances, since a copy leaves the source
                // unchanged.
                if (destinationInRepo) AdvanceFileWriteGeneration(destinationFullPath);

                if (destinationInRepo && _gitSyncService.IsEnabled)
                {
                    var gitSettings = gitSettingsService.GetSettingsForComputer();
                    if (gitSettings?.Mode == PowerShellUniversal.GitMode.Direct)
                    {
                        gitService.Stage(relativeDestination);
                        gitService.Commit($"Copied: {GetRepositoryRelativePath(sourceFullPath)} -> {relativeDestination}", username);
                    }
                }
                if (destinationInRepo)
                    await _configurationChangeTracker.TrackServerChangeAsync(destinationFullPath);
            }
            if (destinationInRepo)
                await NotifyFileSystemItemChangedAsync(destinationFullPath);
        }

        /// <summary>
        /// Moves a file or directory with the same validation and delegation rules as the copy.
        /// Here the locks are held until the method ends, so tracking and notification also run
        /// under them.
        /// </summary>
        public async Task MoveFileSystemItem(PowerShellUniversal.ConfigurationMoveRequest request, string username, string? rootPath = null)
        {
            ArgumentNullException.ThrowIfNull(request);

            if (string.IsNullOrWhiteSpace(request.SourcePath))
            {
                throw new ArgumentException(nameof(request.SourcePath));
            }

            if (string.IsNullOrWhiteSpace(request.DestinationPath))
            {
                throw new ArgumentException(nameof(request.DestinationPath));
            }

            using var __ = BeginFileOperationAuditScope(username, "move-file-system-item", $"{request.SourcePath} -> {request.DestinationPath}");
            using var _scope = _serviceProvider.CreateScope();
            var gitService = _scope.ServiceProvider.GetRequiredService<IGitService>();
            var gitSettingsService = _scope.ServiceProvider.GetRequiredService<PowerShellUniversal.IGitSettingsService>();
            var _gitSyncService = _scope.ServiceProvider.GetRequiredService<IGitSyncService>();
            var sourceFullPath = ResolveTransferPath(request.SourcePath, rootPath);
            var destinationFullPath = ResolveTransferPath(request.DestinationPath, rootPath);
            if (rootPath != null)
                ValidateTransferTree(rootPath, sourceFullPath);
            var destinationInRepo = PowerShellUniversal.FileUtilities.TryResolveContainedPath(GetRepositoryDirectory(), destinationFullPath, out var fullyQualifiedGitPath);
            if (sourceFullPath.Equals(destinationFullPath, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Source and destination paths must be different.");
            var relativeDestination = GetRepositoryRelativePath(destinationFullPath);
            var fileSync = _scope.ServiceProvider.GetRequiredService<PowerShellUniversal.IConfigurationFileSync>();
            if (fileSync.Enabled)
            {
                await fileSync.MoveAsync(sourceFullPath, destinationFullPath, request.Overwrite, copy: false);
                return;
            }
            using var locks = await AcquireFileAccessLocksAsync(sourceFullPath, destinationFullPath);
            await Task.Run(() =>
            {
                if (Directory.Exists(sourceFullPath))
                {
                    _fileService.MoveDirectory(sourceFullPath, destinationFullPath, request.Overwrite);
                }
                else if (File.Exists(sourceFullPath))
                {
                    _fileService.MoveFile(sourceFullPath, destinationFullPath, request.Overwrite);
                }
                else
                {
                    throw new ArgumentException(nameof(request.SourcePath));
                }
            });

            // Containment of the source is tested only after the move; it uses the path alone, not
            // whether the file still exists.
            var sourceInRepo = PowerShellUniversal.FileUtilities.TryResolveContainedPath(GetRepositoryDirectory(), sourceFullPath, out _);
            // Both generations advance: the source vanished and the destination changed, so leases
            // on either path go stale.
            if (sourceInRepo) AdvanceFileWriteGeneration(sourceFullPath);
            if (destinationInRepo) AdvanceFileWriteGeneration(destinationFullPath);

            if (destinationInRepo && _gitSyncService.IsEnabled)
            {
                var gitSettings = gitSettingsService.GetSettingsForComputer();
                if (gitSettings?.Mode == PowerShellUniversal.GitMode.Direct)
                {
                    // Staging the old path lets the commit record the removal as well as the new
                    // file; a source outside the repository is not staged.
                    if (sourceInRepo) gitService.Stage(GetRepositoryRelativePath(sourceFullPath));
                    gitService.Stage(relativeDestination);
                    gitService.Commit($"Moved: {GetRepositoryRelativePath(sourceFullPath)} -> {relativeDestination}", username);
                }
            }
            if (destinationInRepo)
                await _configurationChangeTracker.TrackServerChangeAsync(destinationFullPath);
            if (destinationInRepo)
                await NotifyFileSystemItemChangedAsync(destinationFullPath);
        }

        /// <summary>
        /// Deletes a file or directory tree. Paths outside the repository are deleted, but they
        /// skip the generation, git, tracking and notification steps.
        /// </summary>
        public async Task DeleteFileSystemItem(string path, string username, string? rootPath = null)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException(nameof(path));
            }

            using var __ = BeginFileOperationAuditScope(username, "delete-file-system-item", path);
            var fullName = ResolveTransferPath(path, rootPath);
            // Both sides are made absolute and have trailing separators trimmed before the
            // case-insensitive comparison, e.g. rootPath "C:\repo\" and a resolved path "C:\repo"
            // both become "C:\repo" and match.
            var deletingRoot = string.Equals(
                Path.GetFullPath(fullName).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                rootPath == null ? GetRepositoryDirectory() : Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
            // The root-deletion guard applies only when a rootPath is given; without one,
            // deletingRoot is computed but never acted on.
            if (rootPath != null && deletingRoot)
                throw new IOException("The current tree root cannot be deleted.");
            if (rootPath != null)
                ValidateTransferTree(rootPath, fullName);
            using var scope = _serviceProvider.CreateScope();
            var _gitService = scope.ServiceProvider.GetRequiredService<IGitService>();
            var _gitSettingsService = scope.ServiceProvider.GetRequiredService<PowerShellUniversal.IGitSettingsService>();
            var _gitSyncService = scope.ServiceProvider.GetRequiredService<IGitSyncService>();
            // A null relativePath marks a path outside the repository, and every later repository
            // step keys off it.
            var relativePath = PowerShellUniversal.FileUtilities.TryResolveContainedPath(GetRepositoryDirectory(), fullName, out _)
                ? GetRepositoryRelativePath(fullName)
                : null;
            var fileSync = scope.ServiceProvider.GetRequiredService<PowerShellUniversal.IConfigurationFileSync>();
            // With file sync enabled the delete is delegated and the method returns without the
            // local steps below.
            if (fileSync.Enabled)
            {
                await fileSync.DeleteAsync(fullName, true);
                return;
            }
            // The lock covers only the delete itself; the generation advance, commit and
            // notification that follow run after it is released.
            using (await AcquireFileAccessLocksAsync(fullName))
            {
                if (Directory.Exists(fullName))
                {
                    // The recursive delete removes the whole tree and runs on the thread pool
                    // because it can be slow.
                    await Task.Run(() => Directory.Delete(fullName, true));
                }
                else
                {
                    // Anything that is not a directory goes to File.Delete, which raises no error
                    // for a missing file as long as its directory exists.
                    File.Delete(fullName);
                }
            }

            if (relativePath != null) AdvanceFileWriteGeneration(fullName);

            if (relativePath != null && _gitSyncService.IsEnabled)
            {
                var gitSettings = _gitSettingsService.GetSettingsForComputer();

                if (gitSettings?.Mode == PowerShellUniversal.GitMode.Direct)
                {
                    // Staging a deleted path records its removal in the commit.
                    _gitService.Stage(relativePath);
                    _gitService.Commit($"Deleted: {relativePath}", username);
                }
            }
            if (relativePath != null)
            {
                await _configurationChangeTracker.TrackServerChangeAsync(fullName);
                await NotifyFileSystemItemChangedAsync(fullName);
            }
        }
    }
}
