/*
 * Nested types that carry export-backup state, file descriptors and module package data, plus the
 * pass that deletes modules whose package is marked removed. ReconcileModuleRemovalsAsync runs
 * inside ExecuteWriteAsync and reads every stored descriptor under the database-modules prefix.
 * For each tombstoned package it deletes the Module through the model service, then deletes the
 * descriptor. ExportSummary files each path under exactly one outcome, and ExportBackupScope ends
 * the owner's export backup when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Automation;

namespace PowerShellUniversal.Configuration
{
    public partial class ConfigurationFileSync : IConfigurationFileSync
    {
        private sealed record ExportBackup(string Root, ExportSummary Summary)
        {
            /// <summary>
            /// Compares paths ignoring case on Windows and exactly elsewhere.
            /// </summary>
            public HashSet<string> Saved { get; } = new(OperatingSystem.IsWindows()
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal);
        }

        private sealed class ExportSummary
        {
            public string BackupPath { get; set; }
            public HashSet<string> Written { get; } = new(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> Deleted { get; } = new(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> Unchanged { get; } = new(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Clearing all three sets first keeps each path in at most one set, and the latest
            /// call wins: Record("a", Written) followed by Record("a", Unchanged) leaves "a" only
            /// in Unchanged.
            /// </summary>
            public void Record(string path, ExportFileChange change)
            {
                Written.Remove(path);
                Deleted.Remove(path);
                Unchanged.Remove(path);
                (change switch
                {
                    ExportFileChange.Written => Written,
                    ExportFileChange.Deleted => Deleted,
                    ExportFileChange.Unchanged => Unchanged,
                    _ => throw new ArgumentOutOfRangeException(nameof(change), change, null),
                }).Add(path);
            }
        }

        /// <summary>
        /// Disposing calls EndExportBackup, so a using block ends the backup even when the export
        /// throws.
        /// </summary>
        private sealed class ExportBackupScope(ConfigurationFileSync owner) : IDisposable
        {
            public void Dispose() => owner.EndExportBackup();
        }

        private sealed record TextFile(
            string Path,
            string Content,
            Func<string, Task> Save,
            Func<Task> Delete,
            Func<string, Task> Move = null,
            Type ResourceType = null,
            long ResourceId = 0,
            bool DeletesResource = true,
            Func<string, IEnumerable<(string Source, string Target)>> MoveFiles = null);

        private sealed partial record ModulePackage(
            long ModuleId,
            string Manifest,
            string Root,
            Dictionary<string, string> Files,
            string Revision,
            bool Extension,
            bool Removed = false);

        public async Task ReconcileModuleRemovalsAsync(CancellationToken cancellationToken = default)
        {
            await ExecuteWriteAsync(async () =>
            {
                using var scope = _services.CreateScope();
                var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
                // The array is built before the loop, so descriptor deletions inside the loop do
                // not change the sequence being enumerated.
                var descriptors = (await database.GetTable<ConfigurationFile>()
                    .WhereAsync(file => file.Path.StartsWith(".universal/.database-modules/")).ConfigureAwait(false)).ToArray();
                foreach (var descriptor in descriptors)
                {
                    // Cancellation is checked between descriptors, so a descriptor whose removal
                    // has already started runs to completion.
                    cancellationToken.ThrowIfCancellationRequested();
                    var package = ReadPackage(descriptor);
                    if (!package.Removed) continue;
                    var settings = database.GetTable<SystemSettings>().FirstOrDefault();
                    // The pending-import check runs only once a removed package is found, so a
                    // pass with no tombstones never throws here.
                    if (settings?.RepositoryImportPending ?? false)
                        throw new InvalidOperationException($"Repository import conflict: module removal for '{package.Manifest}' is pending.");
                    await RemoveTombstonedModuleAsync(database, scope.ServiceProvider, descriptor, package).ConfigureAwait(false);
                }
                return true;
            }, cancellationToken).ConfigureAwait(false);
        }

        private static async Task RemoveTombstonedModuleAsync(IDatabase database, IServiceProvider serviceProvider, ConfigurationFile descriptor, ModulePackage package)
        {
            // The second '/'-separated segment of the manifest becomes the module name, so
            // "Modules/Foo/Foo.psd1" yields "Foo". A manifest with no '/' throws here.
            var parts = package.Manifest.Split('/');
            var module = new Module(parts[1], string.Empty, package.Manifest)
            {
                Id = package.ModuleId,
                Extension = package.Extension
            };
            await serviceProvider.GetRequiredService<PowerShellUniversal.Platform.IModelService<Module>>().DeleteAsync(
                new PowerShellUniversal.Platform.ModelOperationContext<Module>(module) { Serialize = false }).ConfigureAwait(false);
            // The descriptor is deleted only after the module deletion succeeds, so a failed
            // module delete leaves the tombstone for the next pass.
            await database.GetTable<ConfigurationFile>().DeleteAsync(descriptor).ConfigureAwait(false);
        }

        private void CommitText(string path, string content, ref ExportFiles result)
        {
            // Null or blank paths are skipped without adding anything to the result.
            if (string.IsNullOrWhiteSpace(path))
                return;

            result.result.Add(GetRelativePath(path), content);
        }
        private sealed record ProjectedFile(string Hash, Func<Task<byte[]>> ReadAsync, string Text = null);
        private sealed record ProjectionFailure(
            string ContentHash,
            string Encoding,
            string ResourceType,
            string Name,
            long Id);
    }
}
