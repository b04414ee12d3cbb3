/*
 * Moves or copies managed configuration files under a source path to a destination, and imports
 * repository modules. Two kinds of file are handled: resource-owned text files and database-stored
 * asset rows. MoveAssetAsync checks every destination before writing anything. It then writes text
 * files through each resource's move callback or SaveAssetAsync, and rewrites the asset rows
 * inside one database transaction. After that it resynchronizes.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;

namespace PowerShellUniversal.Configuration
{
    public partial class ConfigurationFileSync : IConfigurationFileSync
    {
        public async Task<bool> MoveAssetAsync(string source, string destination, bool copy, bool caseOnlyMove = false, bool overwrite = false, CancellationToken cancellationToken = default)
        {
            ValidateEdit(source);
            ValidateEdit(destination);
            using var scope = serviceProvider.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var textFiles = await GetTextFilesAsync(scope.ServiceProvider);
            // Text targets are resource-owned files with loaded content under source; they are
            // moved by their resource rather than as raw rows.
            var textTargets = textFiles.Where(file => file.Content != null && IsWithin(file.Path, source)).ToArray();
            var files = await database.GetTable<ConfigurationFile>().GetAsync();
            var assets = files.Where(file => IsWithin(file.Path, source)).ToArray();
            // Any asset under the module package path or the Modules tree aborts the call before
            // any change is made.
            if (assets.Any(asset => IsWithin(asset.Path, ModulePackages) || IsWithin(asset.Path, "Modules")))
                throw ModuleError("External");
            if (!copy && textTargets.Any(file => file.Move == null))
                throw new InvalidOperationException("Rename this resource through its resource editor.");
            // A move may carry at most one resource file, so a directory holding several resources
            // can't be moved in one call.
            if (!copy && textTargets.Length > 1)
                throw new InvalidOperationException("Move configuration resources through their resource editors before moving the containing directory.");
            // The suffix after source.Length is appended to destination. For example, source
            // "Scripts" and destination "Archive" map "Scripts/a.ps1" to "Archive/a.ps1".
            var mappings = textTargets.Select(file => file.Path).Concat(assets.Select(file => file.Path)).Select(original => (original, destination + original[source.Length..]));
            // On a move, a resource may report companion files that travel with it. MoveFiles gets
            // the resource's new path, and the pairs it returns are checked like the rest.
            if (!copy)
                mappings = mappings.Concat(textTargets.SelectMany(target => target.MoveFiles?.Invoke(destination + target.Path[source.Length..]) ?? []));
            // All destinations are checked before any write, so a conflict fails the call without
            // leaving files or rows half moved.
            foreach (var (original, target) in mappings)
            {
                var path = ValidateEdit(target);
                var key = path.ToLowerInvariant();
                // A target equal to its original ignoring case is a case-only rename of itself, so
                // the conflict checks below are skipped.
                if (path.Equals(original, StringComparison.OrdinalIgnoreCase))
                    continue;
                ValidateFileDestination(path, textFiles.Select(file => file.Path).Concat(files.Select(file => file.Path)));
                if (textFiles.Any(file => file.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("A resource already owns the destination file.");
                // Without overwrite, either a database row or a file on disk in the repository
                // counts as an existing destination.
                if (!overwrite && (await database.GetTable<ConfigurationFile>().AnyAsync(file => file.Path.ToLower() == key) || File.Exists(Path.Combine(repository.RepositoryDirectory, path))))
                    throw new IOException("The destination already exists.");
            }
            // For copies, each resource's content is encoded up front with the configured file
            // encoding, or "utf-8-bom" if none is set. The result is keyed by source path,
            // ignoring case.
            var projectedText = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            if (copy)
                foreach (var file in textTargets)
                {
                    var (encoding, byteOrderMark) = ConfigurationTextEncoding.Projection(database.Settings.FirstOrDefault()?.FileEncoding ?? "utf-8-bom", file.Path);
                    projectedText.Add(file.Path, ConfigurationTextEncoding.Encode(file.Content ?? string.Empty, file.Path, encoding, byteOrderMark));
                }
            foreach (var file in textTargets)
            {
                var path = destination + file.Path[source.Length..];
                var key = path.ToLowerInvariant();
                // The row check repeats here for each text target, except on case-only or
                // overwriting calls.
                if (!caseOnlyMove && !overwrite && await database.GetTable<ConfigurationFile>().AnyAsync(file => file.Path.ToLower() == key))
                    throw new IOException("The destination already exists.");
                if (copy)
                    await SaveAssetAsync(database, path, projectedText[file.Path], overwrite);
                else if (file.Move != null)
                    await file.Move(path);
            }
            foreach (var asset in assets)
            {
                var path = destination + asset.Path[source.Length..];
                if (textFiles.Any(file => file.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("A resource already owns the destination file.");
            }
            await database.ExecuteInTransactionAsync(async transaction =>
            {
                foreach (var asset in assets)
                {
                    var path = destination + asset.Path[source.Length..];
                    var key = path.ToLowerInvariant();
                    // The lowercase comparison matches the case-insensitive checks made earlier.
                    var existing = transaction.FirstOrDefault<ConfigurationFile>(item => item.Path.ToLower() == key);
                    // The lowercase lookup finds the asset's own row on a case-only or overwriting
                    // move; its path is updated in place instead of inserting a duplicate.
                    if ((caseOnlyMove || (overwrite && !copy)) && existing?.Id == asset.Id)
                    {
                        existing.Path = path;
                        await transaction.UpdateAsync(existing);
                        continue;
                    }
                    // Another row already at the destination takes the asset's content, but only
                    // when overwrite is set.
                    if (existing != null)
                    {
                        if (!overwrite)
                            throw new IOException("The destination already exists.");
                        existing.Content = asset.Content;
                        await transaction.UpdateAsync(existing);
                    }
                    else
                        await transaction.InsertAsync(new ConfigurationFile { Path = path, Content = asset.Content });
                    // On a move, the original row is deleted in the same transaction, so the new
                    // row and the removal commit together.
                    if (!copy)
                        await transaction.DeleteAsync(asset);
                }
            });
            // When nothing matched source, the transaction above had no rows to process, so this
            // throws without having changed anything.
            if (textTargets.Length == 0 && assets.Length == 0)
                throw new FileNotFoundException("No managed file exists at this path.", source);
            await SynchronizeAsync(cancellationToken);
            return true;
        }

        async Task<bool> ImportModuleTreeAsync(CancellationToken cancellationToken)
        {
            // Module names come from the second item of FindRepositoryModules' result, sorted
            // ignoring case so they import in a stable order. Cancellation is checked before each
            // import, and modules imported earlier are not undone here.
            foreach (var name in ModulesConfigurationScript.FindRepositoryModules(repository.RepositoryDirectory, path => GetRelativePath(path)).Item2.Order(StringComparer.OrdinalIgnoreCase))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await ImportModuleCoreAsync(name, true, cancellationToken).ConfigureAwait(false);
            }
            return true;
        }
    }
}
