/*
 * Deletes, moves and copies whole directories of the configuration repository while keeping three
 * kinds of managed content consistent: text files tied to resources, asset rows stored in the
 * database, and the files on disk. Deletion first collects what lives under the path and rejects
 * mixed resources or module content. It then checks that the disk holds only owned, unchanged
 * files, deletes through resource callbacks and the database, synchronizes, and finally removes
 * the now-empty directories under _gate. Moves and copies do all collision and path checks before
 * taking _gate. Inside it they change the disk, synchronize, and then compare content hashes
 * captured beforehand.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Configuration;
using PowerShellUniversal.Services;

namespace PowerShellUniversal.Configuration;

public partial class ConfigurationFileSync : IConfigurationFileSync
{
    /// <summary>
    /// Every path through this method either throws or returns true.
    /// </summary>
    public async Task<bool> DeleteDirectoryAsync(string relativePath, CancellationToken cancellationToken)
    {
        // Every containment check and the on-disk directory below are built from this normalised
        // form, and validation runs before any scope is created or anything is read.
        var relative = NormalisePath(relativePath);
        ValidateEdit(relative, false);
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<IDatabase>();
        // Files with null content are dropped here, so only text that can be deleted through a
        // resource is considered.
        var textFiles = (await GetTextFilesAsync(scope.ServiceProvider)).Where(file => file.Content != null && IsWithin(file.Path, relative)).ToArray();
        var resources = textFiles.GroupBy(file => (file.ResourceType, file.ResourceId)).ToArray();
        // Several files from one resource form one group and pass, and so does having no group at
        // all; files belonging to two different resources throw before anything is touched.
        if (resources.Length > 1)
            throw new InvalidOperationException("Delete configuration resources through their resource editors before deleting the containing directory.");

        var assets = (await context.GetTable<ConfigurationFile>().GetAsync()).Where(file => IsWithin(file.Path, relative)).ToArray();
        // Any asset under ModulePackages or Modules aborts the delete while nothing has changed
        // yet.
        if (assets.Any(asset => IsWithin(asset.Path, ModulePackages) || IsWithin(asset.Path, "Modules")))
            throw ModuleError("External");

        var directory = Path.Combine(_configuration.RepositoryDirectory, relative);
        // The text and asset paths together form the owned set, so a file on disk outside both
        // makes the walk throw; a missing directory yields an empty list.
        var directories = Directory.Exists(directory)
            ? await ValidateDirectoryDeletionAsync(directory, textFiles.Select(file => file.Path).Concat(assets.Select(file => file.Path)), cancellationToken)
            : [];
        // An existing but empty directory still returns its own path from the walk, so only a path
        // with no text, no asset and no directory counts as not found.
        if (textFiles.Length == 0 && assets.Length == 0 && directories.Count == 0) throw new FileNotFoundException("No managed file exists at this path.", relative);

        foreach (var group in resources)
        {
            // A file marked DeletesResource removes its whole resource with one call; otherwise
            // each file in the group deletes itself.
            var file = group.FirstOrDefault(file => file.DeletesResource);
            if (file != null) await file.Delete!();
            else foreach (var sibling in group) await sibling.Delete!();
        }

        await context.GetTable<ConfigurationFile>().DeleteRangeAsync(assets);
        // Synchronization runs before _gate is taken here, and the directories are removed only
        // afterwards.
        await SynchronizeAsync(cancellationToken);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The walk lists children before parents (for root/a/b it yields b, a, root), so the
            // non-recursive Delete reaches each directory only after its contents are gone and
            // throws if anything remains.
            foreach (var candidate in directories)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each directory is validated again while _gate is held, just before removal.
                ValidateEdit(candidate, false);
                if (Directory.Exists(candidate)) Directory.Delete(candidate, false);
            }
        }
        finally
        {
            _gate.Release();
        }
        return true;
    }

    private async Task<bool> MoveDescendantsAsync(string source, string destination, bool copy, bool overwrite, bool caseOnlyMove, CancellationToken cancellationToken)
    {
        // Null-content files are filtered out here as in deletion, so every file kept has content
        // to copy.
        var textFiles = (await GetTextFilesAsync(_serviceProvider)).Where(file => file.Content != null && IsWithin(file.Path, source)).ToArray();
        var resourceFiles = new List<(string Source, string Destination)>();
        // MoveFiles receives the destination plus the path suffix. For example, source Pages,
        // destination Views and file Pages/a.ps1 give Views/a.ps1. A file without MoveFiles
        // contributes no pairs.
        foreach (var target in textFiles.SelectMany(file => file.MoveFiles?.Invoke(destination + file.Path.Substring(source.Length)) ?? Array.Empty<(string Original, string Updated)>()))
            resourceFiles.Add(target);
        var textSources = textFiles.Select(file => file.Path).ToArray();
        using var assetScope = _serviceProvider.CreateScope();
        var assets = assetScope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<ConfigurationFile>().Get().Where(file => IsWithin(file.Path, source)).ToArray();
        // Assets under ModulePackages block the operation only when a package name can be derived
        // from them, while anything under Modules always blocks it.
        if (assets.Any(asset => IsWithin(asset.Path, ModulePackages) && ModulePackageName(asset.Path, ModulePackages) != null || IsWithin(asset.Path, "Modules")))
            throw ModuleError(copy ? "Copy" : "Rename");
        // Each text file must yield at least one source/destination pair, so a file with no
        // MoveFiles, or one that returns nothing, stops the move.
        if (resourceFiles.Count < textFiles.Length || textFiles.Any(file => file.Content == null)) throw new InvalidOperationException("Move each resource through its resource path before moving this directory.");
        if (textFiles.Length == 0 && assets.Length == 0 && !Directory.Exists(Path.Combine(_configuration.RepositoryDirectory, source)))
            throw new FileNotFoundException("No managed file exists at this path.", source);

        var destinations = resourceFiles.Select(file => file.Destination)
            .Concat(assets.Select(asset => destination + asset.Path.Substring(source.Length)));
        // Two entries mapping to the same destination, such as two pairs both ending at
        // Views/x.ps1, leave fewer distinct values than entries and abort the move with nothing
        // changed.
        if (destinations.Distinct().Count() != resourceFiles.Count + assets.Length)
            throw new IOException("Multiple managed files would collide at the requested destination.");
        // All sources and destinations are validated before _gate is taken, so a rejected path
        // aborts before any disk change.
        foreach (var path in textSources.Concat(resourceFiles.SelectMany(file => new[] { file.Source, file.Destination }))
                     .Concat(assets.SelectMany(asset => new[] { asset.Path, destination + asset.Path.Substring(source.Length) })))
            ValidateEdit(path, false);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var sourceFull = Path.GetFullPath(Path.Combine(_configuration.RepositoryDirectory, source));
            var destinationFull = Path.GetFullPath(Path.Combine(_configuration.RepositoryDirectory, destination));
            var sourceComparison = RuntimePath(source);
            var destinationComparison = RuntimePath(destination);
            // Strips the prefix and one following separator, prepends the new prefix and converts
            // slashes. For example, Pages/a/b.ps1 with prefix Pages and new prefix /repo/Views/
            // gives /repo/Views/a/b.ps1 on a slash-separated system.
            string Translate(string file, string prefix, string newPrefix, string comparison) =>
                newPrefix + file.Substring(prefix.Length + (file.Length > prefix.Length && file[prefix.Length] is '/' or '\\' ? 1 : 0), file.Length - prefix.Length - (file.Length > prefix.Length && file[prefix.Length] is '/' or '\\' ? 1 : 0)).Replace('/', Path.DirectorySeparatorChar);
            // Content hashes are taken from the in-memory text before anything changes, so the
            // checks at the end compare against the pre-move state.
            var textCopies = textFiles.Select(file => (Content: file.Content!, Source: Translate(file.Path, source, sourceFull + Path.DirectorySeparatorChar, sourceComparison), Destination: Translate(file.Path, source, destinationFull + Path.DirectorySeparatorChar, sourceComparison), Hash: _hasher.Hash(file.Content!), file.MoveFiles)).ToArray();
            var resources = resourceFiles.Select(file => (_hasher.Hash(ReadTextFile(file.Source)), file.Source, file.Destination)).ToArray();
            // OriginalBytes is a separate copy of the stored bytes, kept for restoring the row
            // after a copy onto itself.
            var assetCopies = assets.Select(asset => (asset, asset.Bytes, OriginalBytes: asset.Bytes?.ToArray(), Source: asset.Path, Destination: destination + asset.Path.Substring(source.Length), Hash: _assetHasher.Hash(asset.Bytes!))).ToArray();
            // Only an overwrite that lands on an existing destination file triggers the second,
            // stricter validation.
            foreach (var assetCopy in assetCopies) if (overwrite && File.Exists(assetCopy.Destination)) ValidateEdit(assetCopy.Destination, true);
            using var databaseScope = _serviceProvider.CreateScope();
            var database = databaseScope.ServiceProvider.GetRequiredService<IDatabase>();
            if (!copy)
            {
                foreach (var textCopy in textCopies.Where(copy => overwrite && File.Exists(copy.Destination))) ValidateEdit(textCopy.Destination, true);
                var created = false;
                await DeleteForEachAsync(textCopies.Select(copy => copy.MoveFiles), cancellationToken);
                // Asset rows are removed only when the move changes more than letter case.
                if (!caseOnlyMove) await database.GetTable<ConfigurationFile>().DeleteRangeAsync(assets);
                // On a case-insensitive file system Exists is true for the old casing too. The
                // ordinal match against the parent's real entries detects a directory that already
                // carries the exact target name.
                if (caseOnlyMove && Directory.Exists(destinationFull) && Directory.GetDirectories(Path.GetDirectoryName(destinationFull)!).Contains(destinationFull, StringComparer.Ordinal)) throw new IOException("Destination directory already exists.");
                if (Directory.Exists(sourceFull))
                {
                    created = !caseOnlyMove && !Directory.Exists(destinationFull);
                    // The move goes through a hidden, uniquely named sibling, so a rename that
                    // differs only in case passes through a distinct name and there is a point to
                    // restore from.
                    var moved = Path.Combine(Path.GetDirectoryName(sourceFull)!, $".{Path.GetFileName(sourceFull)}.{Guid.NewGuid():N}.move");
                    Directory.Move(sourceFull, moved);
                    try
                    {
                        Directory.Move(moved, destinationFull);
                    }
                    catch
                    {
                        // A failed second step puts the directory back under its source name
                        // before rethrowing.
                        Directory.Move(moved, sourceFull);
                        if (created) Directory.Delete(destinationFull, true);
                        throw;
                    }
                    // After a case-only rename, the destination must hold exactly one entry named
                    // like the source's last segment; otherwise the directory is moved back and
                    // the rename is rejected.
                    if (caseOnlyMove)
                    {
                        var names = Directory.GetFileSystemEntries(destinationFull);
                        if (names.Length != 1 || !string.Equals(names[0], Path.Combine(destinationFull, Path.GetFileName(sourceFull)), StringComparison.Ordinal))
                        { Directory.Move(destinationFull, sourceFull); throw new IOException("Destination directory already exists."); }
                    }
                }
                else if (caseOnlyMove) throw new FileNotFoundException("No managed file exists at this path.", source);
                else if (!Directory.Exists(destinationFull))
                {
                    Directory.CreateDirectory(destinationFull);
                    // created records that this call made the destination, so a later failure
                    // deletes it rather than moving it back.
                    created = true;
                }
                foreach (var textCopy in textCopies)
                {
                    // The normalized text is written only when no text file has a Path equal to
                    // this full source path.
                    if (!textFiles.Any(file => file.Path == textCopy.Source)) File.WriteAllText(textCopy.Destination, _formatService.ApplyLineNormalization(textCopy.Content));
                    var target = textFiles.FirstOrDefault(file => file.Path == textCopy.Source);
                    // Files flagged FormatOnSave are reformatted in place at the destination after
                    // the write.
                    if (target?.FormatOnSave == true) File.WriteAllText(textCopy.Destination, _editService.Format(textCopy.Destination, File.ReadAllText(textCopy.Destination)));
                }
                foreach (var resource in resources)
                {
                    if (!textSources.Contains(resource.Source))
                    { var target = textFiles.FirstOrDefault(f => f.Path == resource.Source); if (target?.FormatOnSave == true) File.WriteAllText(resource.Destination, _editService.Format(resource.Destination, File.ReadAllText(resource.Destination))); }
                }
                // Each asset is written to its new path, and the in-memory row takes that path
                // before the rows are updated.
                foreach (var asset in assetCopies) { File.WriteAllBytes(asset.Destination, asset.Bytes!); asset.asset.Path = asset.Destination; }
                await SynchronizeAsync(cancellationToken);
                // If the row update fails, a destination this call created is removed; otherwise
                // the destination is moved back to the source.
                try { if (assetCopies.Length > 0) await database.GetTable<ConfigurationFile>().UpdateRangeAsync(assets); }
                catch
                {
                    if (created) Directory.Delete(destinationFull, true);
                    else if (Directory.Exists(destinationFull)) Directory.Move(destinationFull, sourceFull);
                    throw;
                }
                // These checks compare the files on disk against the hashes captured before the
                // move, and throw on any difference.
                foreach (var textCopy in textCopies)
                    if (!textFiles.Any(file => file.Path == textCopy.Source) && _hasher.Hash(ReadTextFile(textCopy.Destination)) != textCopy.Hash) throw new InvalidOperationException("Imported file hash does not match normalized content.");
                foreach (var resource in resources) if (_hasher.Hash(ReadTextFile(resource.Destination)) != resource.Item1) throw new InvalidOperationException("Imported resource hash does not match normalized content.");
                foreach (var asset in assetCopies) if (_assetHasher.Hash(asset.asset.Bytes!) != asset.Hash) throw new InvalidOperationException("Imported file hash does not match stored content.");
                return true;
            }
            // Copying leaves the source in place, and CreateDirectory does nothing when the
            // destination already exists.
            Directory.CreateDirectory(destinationFull);
            foreach (var textCopy in textCopies)
            {
                // The copy reads the current source file from disk rather than the in-memory
                // content.
                File.WriteAllText(textCopy.Destination, _formatService.ApplyLineNormalization(File.ReadAllText(textCopy.Source)));
                // A copy must leave its source behind, so a source that disappeared after writing
                // is an error.
                if (textCopy.Destination != textCopy.Source && !File.Exists(textCopy.Source)) throw new InvalidOperationException("Copied source file is missing.");
            }
            foreach (var resource in resources)
                if (resource.Source != resource.Destination) { File.WriteAllText(resource.Destination, _formatService.ApplyLineNormalization(ReadTextFile(resource.Source))); if (!File.Exists(resource.Source)) throw new InvalidOperationException("Copied resource file is missing."); }
            foreach (var asset in assetCopies)
            {
                if (File.Exists(asset.Destination))
                {
                    // The stream opens for reading and writing but still lets other readers share the file.
                    var stream = File.Open(asset.Destination, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                    // An identical existing file, judged by its SHA-512, is skipped. A differing
                    // one throws unless overwrite is set, in which case it is truncated and
                    // rewritten.
                    try { if (SHA512.HashData(stream).SequenceEqual(asset.Hash)) continue; if (!overwrite) throw new IOException("The destination file already exists."); stream.SetLength(0); stream.Write(asset.Bytes!); }
                    finally { stream.Dispose(); }
                    // After the rewrite the disk holds the content, so the row's Bytes is cleared
                    // and saved.
                    asset.asset.Bytes = null;
                    await database.GetTable<ConfigurationFile>().UpdateAsync(asset.asset);
                    continue;
                }
                File.WriteAllBytes(asset.Destination, asset.Bytes!);
                // A new destination gets a fresh row carrying only its path.
                await database.GetTable<ConfigurationFile>().InsertAsync(new ConfigurationFile { Path = asset.Destination });
            }
            await SynchronizeAsync(cancellationToken);
            foreach (var textCopy in textCopies)
                if (textCopy.Destination != textCopy.Source && _hasher.Hash(ReadTextFile(textCopy.Destination)) != textCopy.Hash) throw new InvalidOperationException("Copied file hash does not match normalized content.");
            foreach (var resource in resources) if (resource.Source != resource.Destination && _hasher.Hash(ReadTextFile(resource.Destination)) != resource.Item1) throw new InvalidOperationException("Copied resource hash does not match normalized content.");
            foreach (var asset in assetCopies)
            {
                var restored = asset.asset;
                // The row's Bytes becomes null if the destination file exists, OriginalBytes if
                // the copy targeted its own source, and otherwise stays unchanged.
                restored.Bytes = File.Exists(asset.Destination) ? null : asset.Destination == asset.Source ? asset.OriginalBytes : restored.Bytes;
                await database.GetTable<ConfigurationFile>().UpdateAsync(restored);
                // Both source and destination must still exist after a copy, and the destination
                // must match the stored asset hash.
                if (!File.Exists(asset.Destination) || !File.Exists(asset.Source)) throw new InvalidOperationException("Copied file is missing.");
                if (_assetHasher.Hash(File.ReadAllBytes(asset.Destination)) != asset.Hash) throw new InvalidOperationException("Copied file hash does not match stored content.");
            }
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<string>> ValidateDirectoryDeletionAsync(string root, IEnumerable<string> ownedFiles, CancellationToken cancellationToken)
    {
        // Paths are compared in the form ValidateEdit returns, ordinally, so case differences
        // count as different files.
        var owned = new HashSet<string>(ownedFiles.Select(path => ValidateEdit(path, false)), StringComparer.Ordinal);
        // The file log maps each logged path to its hash. A duplicate normalized path makes
        // ToDictionary throw.
        var ownership = new FileLogService(_hostEnvironment, _configuration).RepositoryFiles()
            .Where(hashes => hashes.ContainsKey("Path")).ToDictionary(hashes => ValidateEdit(hashes["Path"], false), hashes => hashes["Hash"], StringComparer.Ordinal);
        var directories = new List<string>();
        // A depth-first walk that fails on the first file not accounted for.
        async Task Visit(string current)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ValidateEdit(current, false);
            foreach (var item in Directory.EnumerateFileSystemEntries(current))
            {
                var path = ValidateEdit(item, false);
                if (Directory.Exists(item))
                    await Visit(item);
                else
                {
                    // A file counts as managed only when it is both owned by the caller and
                    // recorded in the log.
                    if (!owned.Contains(path) || !ownership.TryGetValue(path, out var hash))
                        throw new IOException("The directory contains an unmanaged file.");
                    // The logged hash may list several values separated by '|'. A file matches if
                    // its hash equals any one of them, so "abc|def" accepts a file hashing to def.
                    if (!hash.Split('|').Contains(await HashFileAsync(item, cancellationToken)))
                        throw new IOException("The directory contains a locally replaced file.");
                }
            }
            // Each directory is added after all its children, which gives the children-first order
            // the delete relies on.
            directories.Add(current);
        }
        await Visit(root);
        return directories;
    }
}
