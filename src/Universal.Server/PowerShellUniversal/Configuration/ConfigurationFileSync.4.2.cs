/*
 * Sweeps the configuration-file records whose paths start with ".universal/.database-modules/",
 * reads each one as a module package, and deletes both the module and its record when the package
 * is marked removed. The sweep runs inside ExecuteWriteAsync and takes the database and the module
 * model service from one service scope created for that run. The file also declares record types
 * for projected files, projection failures, text files and module packages, and a helper that keys
 * content by relative path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Services;
using Newtonsoft.Json;
using System.Text.Json;
using System.IO.Compression;

namespace PowerShellUniversal.Configuration
{
    [PowerShellUniversal.Services.Service(typeof(IConfigurationFileSync), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Singleton, false)]
    public partial class ConfigurationFileSync : IConfigurationFileSync
    {

        public async System.Threading.Tasks.Task ReconcileModuleRemovalsAsync(System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
        {
            // The sweep runs as a delegate passed to ExecuteWriteAsync, and the delegate returns
            // true once every matching record has been visited.
            await ExecuteWriteAsync(async delegate
            {
                using global::Microsoft.Extensions.DependencyInjection.IServiceScope scope = agh.CreateScope();
                IDatabase database = scope.ServiceProvider.GetRequiredService<PowerShellUniversal.Services.IDatabase>();
                // ToArray takes a snapshot of the matching rows, so deleting records later in the
                // loop does not change the sequence being walked.
                ConfigurationFile[] array = (await ((PowerShellUniversal.IUaQueryable<ConfigurationFile>)database.GetTable<ConfigurationFile>()).WhereAsync((ConfigurationFile file) => file.Path.StartsWith(".universal/.database-modules/")).ConfigureAwait(continueOnCapturedContext: false)).ToArray();
                ConfigurationFile[] array2 = array;
                foreach (ConfigurationFile descriptor in array2)
                {
                    // Cancellation is checked before each descriptor, so removals that already
                    // finished stay done when the token fires.
                    cancellationToken.ThrowIfCancellationRequested();
                    ModulePackage modulePackage = ReadPackage(descriptor);
                    // Packages that are not marked Removed are left as they are.
                    if (modulePackage.Removed)
                    {
                        await RemoveTombstonedModuleAsync(database, scope.ServiceProvider, descriptor, modulePackage).ConfigureAwait(continueOnCapturedContext: false);
                    }
                }
                return true;
            }, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        private static async Task RemoveTombstonedModuleAsync(IDatabase database, IServiceProvider serviceProvider, ConfigurationFile descriptor, ModulePackage package)
        {
            // The module name is the second '/'-separated segment of the manifest, so
            // "Modules/Foo/Foo.psd1" gives "Foo". The manifest must contain at least one '/'.
            Module module = new Module(package.Manifest.Split('/')[1], string.Empty, package.Manifest)
            {
                Id = package.ModuleId,
                Extension = package.Extension
            };
            await serviceProvider.GetRequiredService<PowerShellUniversal.Platform.IModelService<Module>>().DeleteAsync(new PowerShellUniversal.Platform.ModelOperationContext<Module>(module)
            {
                Serialize = false
            }).ConfigureAwait(continueOnCapturedContext: false);
            // The descriptor row is deleted only after the module delete completes. If that delete
            // throws, the record is kept and a later sweep finds it again.
            await database.GetTable<ConfigurationFile>().DeleteAsync(descriptor).ConfigureAwait(continueOnCapturedContext: false);
        }

        private void AddRelativeFile(string path, string content, Dictionary<string, string> result)
        {
            // Null, empty or whitespace paths are skipped without adding an entry.
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            // Dictionary.Add throws if two paths give the same relative path.
            result.Add(GetRelativePath(path), content);
        }

        private sealed record ProjectedFile(string Hash, Func<Task<byte[]>> ReadAsync);

        private sealed record ProjectionFailure(string ContentHash, string Encoding, string ResourceType, string Name, long Id);

        private sealed record TextFile(string Path, string Content, Func<string, Task> Save, Func<Task> Delete, Func<string, Task> Move = null, Type ResourceType = null, long ResourceId = 0L, bool DeletesResource = true, Func<string, IEnumerable<(string Path, string Content)>> MoveFiles = null);

        /// <summary>
        /// Removed defaults to false, so only packages built with it set to true are deleted by the
        /// sweep.
        /// </summary>
        private sealed record ModulePackage(long ModuleId, string Manifest, string Root, Dictionary<string, string> Files, string Revision, bool Extension, bool Removed = false);
    }
}
