/*
 * Saves text to a configuration file and returns an ETag of what was written, or null when the
 * ETag precondition is not met. When configuration sync is enabled, files that are not
 * configuration definitions are handed to the sync service. Otherwise the file is written under a
 * file-access lock, after an optional ETag check. The written file is then processed by its
 * repository-relative path and, in synced git mode, staged and committed under the caller's name.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;

namespace UniversalAutomation.Services
{
    public partial class UniversalConfigurationService : IUniversalConfigurationService
    {
        public async Task<string?> SetFileContentAsync(string path, PowerShellUniversal.FileSystemItem item, string? username = default, bool allowCreate = false, string? expectedETag = null)
        {
            // Services come from a fresh scope that is disposed when the method returns.
            using var scope = _serviceProvider.CreateScope();
            var gitService = scope.ServiceProvider.GetRequiredService<IGitService>();
            var gitSettingsService = scope.ServiceProvider.GetRequiredService<PowerShellUniversal.IGitSettingsService>();
            var gitSyncService = scope.ServiceProvider.GetRequiredService<UniversalAutomation.IGitSyncService>();

            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException(nameof(path));
            }

            // FullName keeps the path as given, because it is set before the path is resolved to a
            // file path.
            item.FullName = path;
            path = ResolveConfigurationFilePath(path);
            using var _ = BeginFileOperationAuditScope(username, "set-file-content", path);
            
            var configSync = scope.ServiceProvider.GetRequiredService<PowerShellUniversal.IConfigurationFileSync>();
            if (configSync.Enabled && !IsConfigurationDefinition(path))
            {
                // The sync service receives the ETag itself, so the local lock, processing and
                // commit below are skipped.
                return await configSync.SaveTextAsync(path, item.Content ?? string.Empty, expectedETag);
            }

            using var fileAccessLock = await AcquireFileAccessLocksAsync(path);

            // expectedETag may list several comma-separated tags, so "a, b" becomes "a" and "b".
            // The write goes ahead only if one tag matches the current content, or is the
            // not-exist tag while the file is absent.
            if (!string.IsNullOrWhiteSpace(expectedETag))
            {
                var fileExists = File.Exists(path);
                var currentContent = fileExists ? await File.ReadAllTextAsync(path) : string.Empty;
                var currentETag = ConfigurationChangeHash.ComputeETag(currentContent);
                var expectedETags = expectedETag
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                var hasConflict = expectedETags.Any(e => (fileExists && string.Equals(e, currentETag, StringComparison.Ordinal))
                    || (!fileExists && e == ConfigurationChangeHash.NotExistETag));

                if (!hasConflict)
                {
                    // When no tag matches, nothing is written and null is returned.
                    return null;
                }
            }

            var relativePath = GetRepositoryRelativePath(path);

            await _fileService.WriteAllTextAsync(path, item.Content ?? string.Empty);

            var result = await ProcessFilesAndGetStatusAsync(new[] { relativePath });

            if (gitSyncService.IsEnabled)
            {
                var settings = await gitSettingsService.GetSettingsForComputerAsync(default);

                if (settings is not null && settings.Mode == GitMode.Synced)
                {
                    gitService.Stage(relativePath);
                    gitService.Commit($"Edited: {relativePath}", username);
                }
            }

            // A failed legacy vault configuration is raised only after the file has been written
            // and committed.
            var legacySecretManagementFailure = result.FirstOrDefault(result =>
                result.Type == FileConfigurationType.LegacySecretManagementVaultConfiguration.ToString()
                    && result.Success == false);

            if (legacySecretManagementFailure is not null)
            {
                throw new InvalidOperationException(legacySecretManagementFailure.Error);
            }

            // The caller can pass this ETag of the written content to its next conditional save,
            // and null content hashes as empty.
            return ConfigurationChangeHash.ComputeETag(item.Content ?? string.Empty);
        }
    }
}
