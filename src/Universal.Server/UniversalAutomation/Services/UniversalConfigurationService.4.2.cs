/*
 * Writes an uploaded stream to a configuration file path and audits the attempt. When file sync is
 * enabled, the content is buffered in memory and handed to the sync service, skipping the locks,
 * tracking, git, audit records and change notification. Otherwise, under file access locks, it
 * writes the file, reopens it to compute a checksum, records the change, processes the file and,
 * in git repository mode, stages and commits it under the given username. Success or failure is
 * written to the file-share audit log, failures are rethrown, and change listeners are notified
 * only after success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Models.Auditing;
using Universal.Server.Data;

namespace UniversalAutomation.Services
{
    public partial class UniversalConfigurationService : IUniversalConfigurationService
    {
        public async Task WriteFileSystemItemAsync(Stream content, string path, string username, bool overwrite = true)
        {
            ArgumentNullException.ThrowIfNull(content);

            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException(nameof(path));
            }

            // Disposed on every exit, including the sync return and rethrown exceptions.
            using var fileAccessOperation = BeginFileOperationAuditScope(username, "write-file-system-item", path);

            // allowMissing lets a new file be created; the relative path feeds processing, git
            // staging and audit metadata.
            var resolvedPath = ResolveConfigurationFilePath(path, allowMissing: true);
            var relativePath = GetRepositoryRelativePath(resolvedPath);
            var destinationDirectory = Path.GetDirectoryName(resolvedPath);
            var fileSync = _serviceProvider.GetRequiredService<IConfigurationFileSync>();

            if (fileSync.Enabled)
            {
                // The sync service takes a byte array, so the whole upload is held in memory
                // before the early return.
                using var stagingStream = new MemoryStream();
                await content.CopyToAsync(stagingStream);

                await fileSync.WriteAsync(resolvedPath, stagingStream.ToArray(), overwrite);
                return;
            }

            // Checked only for the local write, because the directory is created below.
            if (string.IsNullOrWhiteSpace(destinationDirectory))
            {
                throw new InvalidOperationException("Destination path did not contain a directory.");
            }

            try
            {
                using (var scope = _serviceProvider.CreateScope())
                {
                    var gitService = scope.ServiceProvider.GetRequiredService<IGitService>();
                    var settingsService = scope.ServiceProvider.GetRequiredService<PowerShellUniversal.IGitSettingsService>();
                    var gitSyncService = scope.ServiceProvider.GetRequiredService<IGitSyncService>();

                    // The locks cover the write, checksum, tracking, processing and commit
                    // together.
                    using (var locks = await AcquireFileAccessLocksAsync(resolvedPath))
                    {
                        Directory.CreateDirectory(destinationDirectory);

                        // With overwrite false, CreateNew throws if the file already exists, and
                        // that is audited as a failure.
                        await using (var fileStream = new FileStream(resolvedPath, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write))
                        {
                            await content.CopyToAsync(fileStream);
                        }

                        // The write stream is closed first, so the checksum is computed over the
                        // fully written file.
                        await using (var fileStream = new FileStream(resolvedPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            var checksum = ConfigurationChangeHash.ComputeSha(fileStream);

                            await _configurationChangeTracker.TrackServerChangeAsync(resolvedPath, checksum);
                            await ProcessFilesAsync(new[] { relativePath });

                            // If no settings come back for the computer, Mode compares as null and
                            // nothing is committed.
                            if (gitSyncService.IsEnabled && settingsService.GetSettingsForComputer(null)?.Mode == PowerShellUniversal.GitMode.Repository)
                            {
                                gitService.Stage(relativePath);
                                gitService.Commit($"Uploaded: {relativePath}", username);
                            }
                        }
                    }

                    // contentLength is read from disk after the locks are released; a throw from
                    // this audit call also reaches the catch below.
                    await TryWriteFileSystemItemAuditAsync(
                        AuditActionType.FileShareWrite,
                        resolvedPath,
                        isSuccess: true,
                        message: "completed",
                        metadata: new Dictionary<string, object?>
                        {
                            ["relativePath"] = relativePath,
                            ["overwrite"] = overwrite,
                            ["contentLength"] = new FileInfo(resolvedPath).Length
                        });
                }
            }
            catch (Exception ex)
            {
                // The failure record omits contentLength, and throw; keeps the original stack
                // trace.
                await TryWriteFileSystemItemAuditAsync(
                    AuditActionType.FileShareWrite,
                    resolvedPath,
                    isSuccess: false,
                    message: "failed",
                    exceptionMessage: ex.Message,
                    metadata: new Dictionary<string, object?>
                    {
                        ["relativePath"] = relativePath,
                        ["overwrite"] = overwrite
                    });

                throw;
            }

            // Runs only when nothing was thrown, after the service scope has been disposed.
            await NotifyFileSystemItemChangedAsync(resolvedPath);
        }
    }
}
