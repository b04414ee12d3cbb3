/*
 * Keeps configuration files and PowerShell module packages consistent between the repository
 * directory on disk and the ConfigurationFile records in the database. Directory deletion is
 * vetted by walking the tree and checking files against the managed-file manifest, and the walk
 * returns the directories that may be removed, deepest first. Moves and copies change database
 * records and disk files together inside ExecuteWriteAsync with the file watcher paused, and on
 * failure try to put both back. Module import and publishing gather the files under one module
 * root, parse the .psd1 manifest with the PowerShell parser, require every referenced file to be
 * inside the package, and keep a JSON package descriptor whose SHA is reported as the module's
 * revision.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Extensibility;
using System.Management.Automation.Language;

namespace PowerShellUniversal.Configuration {
	public partial class ConfigurationFileSync : IConfigurationFileSync
    {

        /// <summary>
        /// Walks the tree under directory and returns the directories that may be removed, throwing
        /// an IOException as soon as a file or linked directory is found that must be kept. Because
        /// a directory is appended only after all its children were visited, the list is in
        /// post-order: a child directory always precedes its parent, which is the order a caller
        /// can delete them in.
        /// </summary>
        async Task<List<string>> ValidateDirectoryDeletionAsync(string directory, IEnumerable<string> ownedPaths, CancellationToken cancellationToken) {
            // Both the caller's owned paths and the manifest keys are compared case-insensitively,
            // so "Scripts/A.ps1" and "scripts/a.ps1" count as the same entry.
            var owned = ownedPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var manifest = Path.Combine(_configurationService.RepositoryDirectory, ManifestPath);
            GetRelativePath(Path.Combine(".universal", "ownership-check"));
            // The manifest must be a real file; a link here is rejected before it is read.
            if (File.Exists(manifest) && (File.GetAttributes(manifest) & FileAttributes.ReparsePoint) != 0) {
                throw new InvalidOperationException("The managed-file manifest cannot be a symbolic link.");
            }

            // Maps relative path to recorded content hash. A missing manifest gives an empty map,
            // while a manifest whose JSON deserializes to null is treated as corrupt rather than
            // empty.
            var ownership = new Dictionary<string, string>(File.Exists(manifest)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(manifest, cancellationToken)) ?? throw new InvalidDataException("The managed-file manifest is invalid.")
                : new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            var directories = new List<string>();
            await Visit(directory);
            return directories;

            // Visits one entry, files first, then linked directories, then plain directories,
            // whose children are visited before the directory itself is judged.
            async Task Visit(string path) {
                var relative = GetRelativePath(path);
                FileAttributes attributes;
                try {
                    attributes = File.GetAttributes(path);
                }
                catch {
                    return;
                }

                if ((attributes & FileAttributes.Directory) == 0) {
                    // Files listed in ownedPaths are never inspected. Other files are read only
                    // when the manifest has a hash for them or their relative path is under 512
                    // UTF-8 bytes; longer unrecorded paths pass unchecked.
                    if (!owned.Contains(relative) && (ownership.TryGetValue(relative, out var hash) || Encoding.UTF8.GetByteCount(relative) < 512)) {
                        var bytes = await File.ReadAllBytesAsync(path, cancellationToken);
                        // The file blocks deletion if its bytes still hash to the manifest value,
                        // or if its UTF-8 text holds a control character other than tab, CR or LF.
                        // Example: a file containing byte 0x00 decodes to '\0', which is below '
                        // ', so it throws.
                        if (ownership.TryGetValue(relative, out hash) && ConfigurationChangeHash.ComputeSha(bytes) == hash ||
                            Encoding.UTF8.GetString(bytes).ToCharArray().Any(c => c < ' ' && c != '\t' && c != '\r' && c != '\n')) {
                            throw new IOException(ConfigurationTextEncoding.ProtectedError("Delete", relative, relative));
                        }
                    }
                    return;
                }

                // A linked directory is not descended into. It is tolerated only when the root
                // being deleted is itself a link; a link found inside a plain directory tree
                // aborts the deletion.
                if ((attributes & FileAttributes.ReparsePoint) != 0) {
                    if (!File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint)) {
                        throw new IOException(ConfigurationTextEncoding.ProtectedError("Delete", relative, relative));
                    }
                    return;
                }

                // Set by any entry at all, owned or not, so only a truly empty directory reaches
                // the hidden-subtree check below.
                var hasVisibleEntry = false;
                foreach (var child in Directory.EnumerateFileSystemEntries(path)) {
                    cancellationToken.ThrowIfCancellationRequested();
                    hasVisibleEntry = true;
                    await Visit(child);
                }

                // An empty directory is listed whenever IsUnownedEmptyHiddenSubtreeAsync accepts
                // it, even if it is not in ownedPaths.
                if (!hasVisibleEntry && await IsUnownedEmptyHiddenSubtreeAsync(path, relative, owned, ownership, cancellationToken)) {
                    directories.Add(path);
                    return;
                }

                // A directory with content is listed only when the caller owns it; its children
                // were already validated by the recursive visits above.
                if (owned.Contains(relative)) {
                    directories.Add(path);
                }
            }
        }

        /// <summary>
        /// Moves or copies a file or folder, given as repository-relative paths, in both the
        /// database and the repository directory. The work runs inside ExecuteWriteAsync: database
        /// records are rewritten, files are moved through ConfigurationManifest, a rescan is run,
        /// and hashes taken before and after are compared. Any exception triggers the rollback in
        /// the catch block, and the original exception is then rethrown.
        /// </summary>
        public async Task MoveAsync(string source, string destination, bool overwrite, bool copy = false, CancellationToken cancellationToken = default) {
            source = ValidateEdit(source, false, false);
            destination = ValidateEdit(destination, false, false);
            // A case-only rename changes nothing but letter case, e.g. "scripts/a.ps1" to
            // "Scripts/A.ps1"; a copy is never treated as one.
            var caseOnlyMove = !copy && !source.Equals(destination, StringComparison.Ordinal) && source.Equals(destination, StringComparison.OrdinalIgnoreCase);
            // Overlap is refused for ordinary moves, e.g. "Scripts" to "Scripts/Old" or the
            // reverse, since the destination would sit inside the tree being moved. A case-only
            // rename overlaps itself by definition, so it is exempt.
            if (!caseOnlyMove && (IsWithin(destination, source) || IsWithin(source, destination))) {
                throw new InvalidOperationException("Source and destination cannot overlap.");
            }

            await ExecuteWriteAsync(async () => {
                using var scope = _services.CreateScope();
                var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
                // Matches the path itself and everything beneath it. Descending order puts
                // "Scripts/a/b.ps1" ahead of "Scripts/a", so deeper entries are handled before
                // their parents.
                var sourceFiles = (await database.GetTable<ConfigurationFile>().WhereAsync(file => file.Path == source || file.Path.StartsWith(source + "/"))).OrderByDescending(file => file.Path).ToArray();
                if (sourceFiles.Length == 0) {
                    throw new FileNotFoundException();
                }

                // Content hashes from before any change. They are used after the rescan to detect
                // concurrent edits, and again in the catch block to check that rollback left the
                // sources intact.
                var sourceExpected = sourceFiles.ToDictionary(file => file.Path, file => ConfigurationChangeHash.ComputeSha(file.Content), StringComparer.OrdinalIgnoreCase);
                var destinationFiles = (await database.GetTable<ConfigurationFile>().WhereAsync(file => file.Path == destination || file.Path.StartsWith(destination + "/"))).OrderByDescending(file => file.Path).ToArray();
                var destinationExpected = destinationFiles.ToDictionary(file => file.Path, file => ConfigurationChangeHash.ComputeSha(file.Content), StringComparer.OrdinalIgnoreCase);
                // An existing destination is accepted only when overwrite is set, or when the move
                // is case-only and the destination records are the source records themselves.
                if (destinationFiles.Length > 0 && !caseOnlyMove && (!overwrite || destinationFiles.Any(file => !(file.Path == destination || file.Path.StartsWith(destination + "/"))))) {
                    throw new InvalidOperationException("Destination already exists.");
                }

                var descriptors = new List<(string Path, string Type, string Revision)>();
                foreach (var file in sourceFiles) {
                    // Rebases each source path onto the destination. Example: source "Scripts",
                    // destination "Archive", file "Scripts/sub/a.ps1" gives "Archive" +
                    // "/sub/a.ps1" = "Archive/sub/a.ps1".
                    var relative = file.Path == source ? destination : destination + file.Path[source.Length..];
                    ValidateWritableFile(relative, file.Path.Equals("Modules", StringComparison.OrdinalIgnoreCase));
                    // A move may not change how a file is classified by ConfigurationType, so a
                    // file cannot be moved into a location that would turn it into a different
                    // kind of configuration.
                    if (ConfigurationType(relative) != ConfigurationType(file.Path)) {
                        throw new InvalidOperationException(ConfigurationTextEncoding.ProtectedError("Destination", source, relative));
                    }

                    // Each file produces a pair of descriptors: its source with the current hash
                    // as the expected revision, and its target, which expects the same hash for a
                    // copy and null for a move.
                    descriptors.Add((file.Path, ConfigurationType(file.Path), ConfigurationChangeHash.ComputeSha(file.Content)));
                    descriptors.Add((relative, ConfigurationType(file.Path), copy ? ConfigurationChangeHash.ComputeSha(file.Content) : null));
                }

                await _services.GetRequiredService<IConfigurationArtifactProvider>().ValidateDestinationAsync(destination, cancellationToken);
                // File-system events are suppressed for the rest of the operation, including the
                // rollback, so the watcher does not react to half-finished moves.
                using var pause = _services.GetRequiredService<IConfigurationSystemWatcher>().Pause();
                // Bytes of destination files overwritten by this operation, written back from the
                // catch block if anything fails.
                var restore = new List<(string Path, byte[] Bytes)>();
                try {
                    // A case-only rename needs every source file to be present on disk, because
                    // the rename is done in place by MoveCaseOnlyAsync.
                    if (caseOnlyMove) {
                        foreach (var file in sourceFiles) {
                            if (!File.Exists(Path.Combine(_configurationService.RepositoryDirectory, file.Path))) {
                                throw new ConfigurationSynchronizationException(ConfigurationTextEncoding.ProtectedError("Write", file.Path, file.Path));
                            }
                        }

                        await ConfigurationManifest.MoveCaseOnlyAsync(_configurationService.RepositoryDirectory, source, destination, descriptors, cancellationToken);
                    }
                    else {
                        // Files about to be overwritten are read before the move so their original
                        // content can be restored.
                        foreach (var file in destinationFiles) {
                            var target = Path.Combine(_configurationService.RepositoryDirectory, file.Path);
                            if (File.Exists(target)) {
                                restore.Add((file.Path, await File.ReadAllBytesAsync(target, cancellationToken)));
                            }
                        }

                        await ConfigurationManifest.MoveAsync(_configurationService.RepositoryDirectory, source, destination, descriptors, copy, cancellationToken);
                    }

                    // SQLite then checks foreign keys only at commit, so records can be deleted
                    // and re-created in any order inside this unit of work.
                    database.ExecuteSql("pragma defer_foreign_keys = 1");
                    // Before a destination record is dropped, it must be the only record with that
                    // path and must not be referenced by any script or module; otherwise the
                    // snapshot taken earlier is out of date.
                    foreach (var existing in destinationFiles) {
                        if ((await database.GetTable<ConfigurationFile>().WhereAsync(file => file.Path == existing.Path)).Count > 1 ||
                            (await database.GetTable<Script>().WhereAsync(item => item.FilePath == existing.Path || item.FilePath.StartsWith(existing.Path + "/"))).Count > 0 ||
                            await hasModuleAsync(database, existing.Path)) {
                            throw new InvalidOperationException("Destination file no longer matches staged metadata.");
                        }

                        if (!copy) {
                            database.Delete(existing);
                        }
                    }

                    // Each source record is re-created at, or re-pointed to, its rebased path. The
                    // content is decoded against the new path before being handed to the copy or
                    // update step.
                    foreach (var file in sourceFiles) {
                        var relative = file.Path == source ? destination : destination + file.Path[source.Length..];
                        var text = ConfigurationTextEncoding.Decode(file.Content, relative);
                        if (copy) {
                            await createCopyAsync(file.Path, relative, text.Item1, text.Item2, cancellationToken);
                        }
                        else {
                            await updateFileRecordAsync(file.Path, relative, copy);
                        }
                    }

                    // Hashes after the database changes, with null for a path that no longer has a
                    // record.
                    var sourceAfter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var path in sourceExpected.Keys) {
                        var current = await database.GetTable<ConfigurationFile>().FirstOrDefaultAsync(file => file.Path == path);
                        sourceAfter[path] = current == null ? null : ConfigurationChangeHash.ComputeSha(current.Content);
                    }

                    var destinationAfter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Rebuilds each destination key with the caller's casing of destination.
                    // Example: destination "Archive" and record "archive/x.ps1" give
                    // "Archive/x.ps1".
                    foreach (var path in destinationFiles.Select(file => copy || file.Path != destination ? destination + file.Path[destination.Length..] : file.Path)) {
                        var current = await database.GetTable<ConfigurationFile>().FirstOrDefaultAsync(file => file.Path == path);
                        destinationAfter[path] = current == null ? null : ConfigurationChangeHash.ComputeSha(current.Content);
                    }
                    // Changes are saved before the rescan so that ScanAsync sees the new records.
                    // The scan lease is held until the method leaves.
                    await database.SaveChangesAsync();
                    using var scanLease = _services.GetRequiredService<IConfigurationScanLease>();
                    await _configurationService.ScanAsync();
                    // Every hash taken after the database changes must match the value captured at
                    // the start for that path; any mismatch throws, which triggers the rollback.
                    if (sourceAfter.Any(pair => !sourceExpected.TryGetValue(pair.Key, out var expected) || !EqualityComparer<string>.Default.Equals(pair.Value, expected)) ||
                        destinationAfter.Any(pair => !destinationExpected.TryGetValue(pair.Key, out var expected) || !EqualityComparer<string>.Default.Equals(pair.Value, expected))) {
                        throw new InvalidOperationException("Source or destination changed during move.");
                    }
                }
                catch {
                    // Rollback first drops database records at destination paths that are not also
                    // source paths.
                    foreach (var createdPath in destinationFiles.Select(file => copy || file.Path != destination ? destination + file.Path[destination.Length..] : file.Path).Except(sourceFiles.Select(file => file.Path), StringComparer.OrdinalIgnoreCase)) {
                        database.Delete(await database.GetTable<ConfigurationFile>().FirstOrDefaultAsync(file => file.Path == createdPath));
                    }

                    // If a source record still exists but its content differs from the start, the
                    // sources cannot be trusted any more and a synchronization error replaces the
                    // original exception.
                    foreach (var expected in sourceExpected) {
                        var file = await database.GetTable<ConfigurationFile>().FirstOrDefaultAsync(file => file.Path == expected.Key);
                        if (file != null && ConfigurationChangeHash.ComputeSha(file.Content) != expected.Value) {
                            throw new ConfigurationSynchronizationException(ConfigurationTextEncoding.ProtectedError("Write", expected.Key, expected.Key));
                        }
                    }

                    // For a move, every destination record that existed before must still exist
                    // after the cleanup above.
                    if (!copy) {
                        foreach (var expected in destinationExpected.Keys) {
                            if (await database.GetTable<ConfigurationFile>().FirstOrDefaultAsync(file => file.Path == expected) == null) {
                                throw new ConfigurationSynchronizationException(ConfigurationTextEncoding.ProtectedError("Write", expected, expected));
                            }
                        }
                    }

                    var rollbackPath = ConfigurationTextEncoding.InternalDirectory + "/move-rollback-$(guid).json";
                    var moveDestinations = destinationExpected.Keys.Select(path => $"source/{path}").ToArray();
                    // Disk rollback: the destination is moved aside, each earlier destination file
                    // is cycled through a rollback path, manifest entries are deleted, and the
                    // parked files are moved back under their original paths.
                    try {
                        await ConfigurationManifest.MoveAsync(_configurationService.RepositoryDirectory, destination, rollbackPath,
                            moveDestinations.Select(path => (path, ConfigurationType(path["source/".Length..]), (string)null)).ToArray(), false, cancellationToken);
                        var deleteDescriptors = new List<(string Path, string Type, string Expected)>();
                        var rollbackPaths = new Dictionary<string, string>(StringComparer.Ordinal);
                        // Longest paths first, so nested entries are parked before the folders
                        // that contain them.
                        foreach (var path in destinationExpected.Keys.Except(sourceFiles.Select(file => file.Path), StringComparer.OrdinalIgnoreCase).OrderByDescending(item => item.Length)) {
                            var rollback = $"{ConfigurationTextEncoding.InternalDirectory}/move-rollback-$(guid).json/{ConfigurationId.NewId():N}";
                            rollbackPaths[path] = rollback;
                            await ConfigurationManifest.MoveAsync(_configurationService.RepositoryDirectory, path, rollback,
                                new[] { (path, ConfigurationType(path), (string)null) }, false, cancellationToken);
                            await ConfigurationManifest.MoveAsync(_configurationService.RepositoryDirectory, rollback, path,
                                new[] { (path, ConfigurationType(path), destinationExpected[path]) }, true, cancellationToken);
                            deleteDescriptors.Add((path, ConfigurationType(path), destinationExpected[path]));
                        }

                        await ConfigurationManifest.DeleteAsync(_configurationService.RepositoryDirectory, deleteDescriptors.ToArray(), cancellationToken);
                        await ConfigurationManifest.DeleteAsync(_configurationService.RepositoryDirectory, moveDestinations, cancellationToken);
                        // Shortest paths first, so parent folders are back in place before their
                        // children are returned.
                        foreach (var path in rollbackPaths.Keys.OrderBy(item => item.Length)) {
                            await ConfigurationManifest.MoveAsync(_configurationService.RepositoryDirectory, rollbackPaths[path], path,
                                new[] { (path, ConfigurationType(path), destinationExpected[path]) }, false, cancellationToken);
                        }
                    }
                    catch {
                        throw new ConfigurationSynchronizationException(ConfigurationTextEncoding.ProtectedError("Write", source, destination));
                    }

                    // Finally, the bytes saved before the move are written back, and missing
                    // parent folders are created first.
                    foreach (var restored in restore) {
                        var path = Path.Combine(_configurationService.RepositoryDirectory, restored.Path);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        await File.WriteAllBytesAsync(path, restored.Bytes, cancellationToken);
                    }

                    // Rethrows the original exception with its stack intact once rollback has
                    // succeeded.
                    throw;
                }

                return true;
            }, cancellationToken);
        }

        /// <summary>
        /// Case-insensitive test for a path being the directory itself or beneath it. The "/"
        /// separator prevents false matches: "Modules/FooBar" is not within "Modules/Foo", but
        /// "Modules/Foo/x.ps1" is.
        /// </summary>
        internal static bool IsWithin(string path, string directory) => path.Equals(directory, StringComparison.OrdinalIgnoreCase) || path.StartsWith(directory + "/", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Descriptor record path for a module id, e.g. 42 gives ModulePackages + "/42.json".
        /// </summary>
        static string PackagePath(long id) => $"{ModulePackages}/{id}.json";

        /// <summary>
        /// Deserializes a package descriptor; null JSON is reported as a manifest error. Files is
        /// rebuilt with a case-insensitive comparer, so path lookups ignore case whatever comparer
        /// deserialization produced.
        /// </summary>
        static ModulePackage ReadPackage(ConfigurationFile file) {
            var package = JsonSerializer.Deserialize<ModulePackage>(file.Content) ?? throw ModuleError("Manifest");
            return package with { Files = new Dictionary<string, string>(package.Files, StringComparer.OrdinalIgnoreCase) };
        }

        /// <summary>
        /// Relative module paths are resolved under the repository directory only while sync is
        /// Enabled. Fully qualified paths, or any path while sync is off, are returned unchanged.
        /// </summary>
        public string GetModulePath(Module module) {
            ArgumentException.ThrowIfNullOrWhiteSpace(module.Path);
            return Enabled && !Path.IsPathFullyQualified(module.Path)
                ? Path.Combine(_configurationService.RepositoryDirectory, GetRelativePath(module.Path))
                : module.Path;
        }

        /// <summary>
        /// Returns one SHA per module id, computed over the raw descriptor content, so any change
        /// to a package descriptor changes its revision. Removed packages are left out, and two
        /// descriptors with the same ModuleId make ToDictionary throw.
        /// </summary>
        public async Task<IReadOnlyDictionary<long, string>> GetModuleRevisionsAsync(CancellationToken cancellationToken = default) {
            using var scope = _services.CreateScope();
            var files = await scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<ConfigurationFile>()
                .WhereAsync(file => file.Path.StartsWith(ModulePackages + "/")).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return files.ToArray().Where(file => !ReadPackage(file).Removed)
                .ToDictionary(file => ReadPackage(file).ModuleId, file => ConfigurationChangeHash.ComputeSha(file.Content));
        }

        /// <summary>
        /// Fills ManifestContent from the package's manifest, then Content from the RootModule only
        /// when it names a .psm1 file. Example: RootModule "Foo.psm1" loads that script, while
        /// "Foo.dll" or no RootModule leaves Content null.
        /// </summary>
        public async Task PopulateModuleContentAsync(Module module, CancellationToken cancellationToken = default) {
            using var scope = _services.CreateScope();
            var file = await GetPackageAsync(scope.ServiceProvider.GetRequiredService<IDatabase>(), module.Id).ConfigureAwait(false)
                ?? throw ModuleError("External");
            var package = ReadPackage(file);
            module.ManifestContent = await ReadTextAsync(package.Manifest, cancellationToken).ConfigureAwait(false) ?? throw ModuleError("Manifest");
            var root = (ReadModuleManifestData(module.ManifestContent, "RootModule") as IDictionary)?["RootModule"] as string;
            module.Content = root?.EndsWith(".psm1", StringComparison.OrdinalIgnoreCase) == true
                ? await ReadTextAsync(GetModuleReferencePath(package.Root, root), cancellationToken).ConfigureAwait(false) : null;
        }

        /// <summary>
        /// Returns null when no descriptor exists for the id; callers decide whether that is an
        /// error.
        /// </summary>
        async Task<ConfigurationFile> GetPackageAsync(IDatabase database, long id) => await database.GetTable<ConfigurationFile>().FirstOrDefaultAsync(file => file.Path == PackagePath(id)).ConfigureAwait(false);

        /// <summary>
        /// Returns the text of one file that belongs to the module the owner was loaded from. The
        /// path must lie under the owner's module base, and the stored file must still hash to the
        /// value the package recorded; otherwise a module error is thrown.
        /// </summary>
        public Task<string> ReadModuleTextAsync(IConfigurationModel owner, string path, CancellationToken cancellationToken = default) => ExecuteWriteAsync(async () => {
            if (!Enabled || string.IsNullOrWhiteSpace(owner.SourceModule) || string.IsNullOrWhiteSpace(owner.SourceModuleBase))
                throw ModuleError("External");
            var root = GetRelativePath(owner.SourceModuleBase);
            var relative = GetRelativePath(path);
            if (!IsWithin(relative, root))
                throw ModuleError("External");

            using var scope = _services.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var files = await database.GetTable<ConfigurationFile>().WhereAsync(file => file.Path.StartsWith(ModulePackages + "/")).ConfigureAwait(false);
            // Exactly one live package may match the root and the module name, which is the second
            // segment of its manifest, e.g. "Foo" from "Modules/Foo/Foo.psd1". More than one match
            // makes SingleOrDefault throw.
            var package = files.ToArray().Select(ReadPackage)
                .SingleOrDefault(package => !package.Removed && package.Root.Equals(root, StringComparison.OrdinalIgnoreCase)
                    && package.Manifest.Split('/')[1].Equals(owner.SourceModule, StringComparison.OrdinalIgnoreCase))
                ?? throw ModuleError("External");

            // A path inside the module root that the package does not list yields null rather than
            // an error.
            if (!package.Files.TryGetValue(relative, out var hash)) {
                return (string)null;
            }

            // Uses the key's stored spelling, so the database lookup below matches the record's
            // exact path even when the caller's casing differs.
            var ownedPath = package.Files.Keys.Single(file => file.Equals(relative, StringComparison.OrdinalIgnoreCase));
            var descriptor = await database.GetTable<ConfigurationFile>().FirstOrDefaultAsync(file => file.Path == ownedPath).ConfigureAwait(false);
            // The editable record must still match the package hash, so a file changed outside the
            // package is refused instead of returned.
            if (descriptor == null || ConfigurationChangeHash.ComputeSha(descriptor.Content) != hash)
                throw ModuleError("Manifest");
            cancellationToken.ThrowIfCancellationRequested();
            return ConfigurationTextEncoding.Decode(descriptor.Content, relative).Item1;
        }, cancellationToken);

        (string Normalized, string Root) ValidateModuleManifest(string path) {
            // Accepts only "Modules/<Name>/<Name>.psd1" or "Modules/<Name>/<Version>/<Name>.psd1"
            // and returns the normalized path plus the folder that holds the manifest. Example:
            // "Modules/Foo/1.2.0/Foo.psd1" gives root "Modules/Foo/1.2.0", and
            // "Modules/Foo/bar/Foo.psd1" fails because "bar" is not a version.
            var normalized = GetRelativePath(path);
            var parts = normalized.Split('/');
            if (parts.Length is < 3 or > 4 || parts[0] != "Modules" ||
                !parts[^1].Equals(parts[1] + ".psd1", StringComparison.OrdinalIgnoreCase) || parts.Length == 4 && !Version.TryParse(parts[2], out _))
                throw ModuleError("Layout");
            return (normalized, string.Join('/', parts[..^1]));
        }

        /// <summary>
        /// Wraps the reason text from ModuleError in a ValidationException.
        /// </summary>
        static ValidationException ModuleError(string reason) => new(ConfigurationTextEncoding.ModuleError(reason));

        /// <summary>
        /// Imports a module that already exists in the repository, with transition off, so an
        /// existing package descriptor counts as a conflict.
        /// </summary>
        public async Task<Module> ImportModuleAsync(string manifestPath, CancellationToken cancellationToken = default) {
            if (!Enabled) {
                throw ModuleError("Disabled");
            }

            return await ExecuteWriteAsync(() => ImportModuleCoreAsync(manifestPath, false, cancellationToken), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Imports the single module folder under the repository's modules folder, if there is one.
        /// </summary>
        public async Task ImportRepositoryModulesAsync(CancellationToken cancellationToken = default) {
            if (!Enabled) {
                throw ModuleError("Disabled");
            }

            await ExecuteWriteAsync(async () => {
                var manifests = Directory.EnumerateDirectories(Path.Combine(_configurationService.RepositoryDirectory, ConfigurationData.ModulesFolder))
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
                // No folder means nothing to import; more than one folder breaks the expected
                // layout and is refused.
                switch (manifests.Length) {
                    case 0:
                        return true;
                    case > 1:
                        throw ModuleError("Layout");
                }

                // Manifest path follows the folder name, e.g. ".../Modules/Foo" gives
                // ".../Modules/Foo/Foo.psd1".
                await ImportModuleCoreAsync(Path.Combine(manifests[0], Path.GetFileName(manifests[0]) + ".psd1"), true, cancellationToken).ConfigureAwait(false);
                return true;
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads every file under the module root from disk and publishes it as a package. With
        /// transition set, a module that already has a matching descriptor is only verified and
        /// returned unchanged.
        /// </summary>
        async Task<Module> ImportModuleCoreAsync(string manifestPath, bool transition, CancellationToken cancellationToken) {
            var (manifest, root) = ValidateModuleManifest(manifestPath);
            var rootPath = Path.Combine(_configurationService.RepositoryDirectory, root);
            var package = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            await ReadLocalModuleDirectoryAsync(rootPath, package, cancellationToken).ConfigureAwait(false);

            using var scope = _services.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var localManifest = Path.Combine(_configurationService.RepositoryDirectory, manifest.Replace('/', Path.DirectorySeparatorChar));
            // The module may be stored under either the relative manifest path or its absolute
            // form under the repository directory.
            var existing = await database.Modules.FirstOrDefaultAsync(module => module.Path == manifest || module.Path == localManifest).ConfigureAwait(false);
            var descriptor = existing == null ? null : await GetPackageAsync(database, existing.Id).ConfigureAwait(false);
            // Repeated transition import: the disk files must match the stored package exactly,
            // otherwise a conflict is thrown.
            if (transition && existing != null && descriptor != null) {
                await ValidateImportedModuleAsync(database, descriptor, manifest, root, package).ConfigureAwait(false);
                return existing;
            }

            // A descriptor outside transition mode, or a module record without a descriptor during
            // transition, is a conflict.
            if (descriptor != null || (transition && existing != null)) {
                throw new ConfigurationModuleConflictException(ConfigurationTextEncoding.ModuleError("Conflict"));
            }

            // An existing record is adopted and re-pointed at the relative manifest. A transition
            // import publishes without activation.
            var module = existing ?? new Module();
            module.Path = manifest;
            return await PublishModuleCoreAsync(module, package, null, true, cancellationToken, !transition).ConfigureAwait(false);
        }

        /// <summary>
        /// Requires the stored package to be live, to have the same manifest, root and file count,
        /// and to give every disk file the same hash as both the package entry and the editable
        /// database record.
        /// </summary>
        async Task ValidateImportedModuleAsync(IDatabase database, ConfigurationFile descriptor, string manifest, string root, IReadOnlyDictionary<string, byte[]> package) {
            var stored = ReadPackage(descriptor);
            if (stored.Removed || stored.Manifest != manifest || stored.Root != root || stored.Files.Count != package.Count) {
                throw new ConfigurationModuleConflictException(ConfigurationTextEncoding.ModuleError("Conflict"));
            }

            foreach (var file in package) {
                if (!stored.Files.TryGetValue(file.Key, out var hash) || ConfigurationChangeHash.ComputeSha(file.Value) != hash)
                    throw new ConfigurationModuleConflictException(ConfigurationTextEncoding.ModuleError("Conflict"));
                var editable = await database.GetTable<ConfigurationFile>().FirstOrDefaultAsync(item => item.Path == file.Key).ConfigureAwait(false);
                if (editable == null || ConfigurationChangeHash.ComputeSha(editable.Content) != hash)
                    throw new ConfigurationModuleConflictException(ConfigurationTextEncoding.ModuleError("Conflict"));
            }
        }

        /// <summary>
        /// Recursively adds every file under directory to package, keyed by repository-relative
        /// path.
        /// </summary>
        async Task ReadLocalModuleDirectoryAsync(string directory, Dictionary<string, byte[]> package, CancellationToken cancellationToken) {
            GetRelativePath(directory);

            foreach (var path in Directory.EnumerateFileSystemEntries(directory)) {
                cancellationToken.ThrowIfCancellationRequested();
                var relative = GetRelativePath(path);
                if (Directory.Exists(path)) {
                    await ReadLocalModuleDirectoryAsync(path, package, cancellationToken).ConfigureAwait(false);
                }
                else if (!package.TryAdd(relative, await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false))) {
                    throw ModuleError("Collision");
                }
            }
        }

        /// <summary>
        /// Publishes caller-supplied files for a module. For an existing package, expectedRevision
        /// must be its current revision.
        /// </summary>
        public async Task<Module> PublishModuleAsync(Module module, IReadOnlyDictionary<string, byte[]> files, string expectedRevision = null, CancellationToken cancellationToken = default) {
            if (!Enabled) {
                throw ModuleError("Disabled");
            }

            return await ExecuteWriteAsync(() => PublishModuleCoreAsync(module, files, expectedRevision, false, cancellationToken), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Validates a module package and commits it. Order matters: paths are normalized first,
        /// then the manifest is parsed, references are checked against the normalized package,
        /// collisions and the active selection are checked, and only then is anything written. With
        /// activate set, the change is then synchronized and module removals are reconciled.
        /// </summary>
        async Task<Module> PublishModuleCoreAsync(Module module, IReadOnlyDictionary<string, byte[]> source, string expectedRevision, bool adoptLocal, CancellationToken cancellationToken, bool activate = true) {
            ArgumentNullException.ThrowIfNull(module);
            ArgumentNullException.ThrowIfNull(source);

            var (manifest, root) = ValidateModuleManifest(module.Path ?? throw ModuleError("Layout"));

            using var scope = _services.CreateScope();
            using var pause = scope.ServiceProvider.GetRequiredService<IConfigurationSystemWatcher>().Pause();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            // Id 0 means a new module with no descriptor yet.
            var oldFile = module.Id == 0 ? null : await GetPackageAsync(database, module.Id).ConfigureAwait(false);
            // A known module without a descriptor is only accepted when adopting local files
            // during import.
            if (module.Id != 0 && oldFile == null && !adoptLocal)
                throw ModuleError("External");
            // Optimistic concurrency: the caller's expected revision must equal the SHA of the
            // current descriptor, and passing null for an existing package is a conflict.
            if (oldFile != null && expectedRevision != ConfigurationChangeHash.ComputeSha(oldFile.Content))
                throw new ConfigurationModuleConflictException(ConfigurationTextEncoding.ModuleError("Conflict"));
            var old = oldFile == null ? null : ReadPackage(oldFile);
            if (old?.Removed == true)
                throw ModuleError("External");

            var package = NormalizeModulePackagePaths(source, root, cancellationToken);
            var (text, manifestTable, data, version) = ParseAndValidateModuleManifest(package, manifest);
            var rootPath = ValidateModuleReferences(manifestTable, data, root, package);
            var name = manifest.Split('/')[1];
            await ValidateModulePackageCollisionsAsync(database, scope.ServiceProvider, module, manifest, name, package, old, adoptLocal, cancellationToken).ConfigureAwait(false);
            ApplyModuleManifestMetadata(module, manifest, root, name, text, data, version, rootPath, package);
            await ValidateActiveModuleSelectionAsync(database, scope.ServiceProvider, module, cancellationToken).ConfigureAwait(false);
            // The module is marked not loaded, so the new package has to be loaded again.
            module.Loaded = false;
            var digests = package.ToDictionary(pair => pair.Key, pair => ConfigurationChangeHash.ComputeSha(pair.Value), StringComparer.OrdinalIgnoreCase);
            // Script and manifest text are cleared while CommitModulePackageAsync runs, then put
            // back on the returned module. ManifestContent becomes the newly parsed text.
            var returnedContent = module.Content;
            module.Content = null;
            module.ManifestContent = null;

            module = await CommitModulePackageAsync(database, module, manifest, root, name, package, digests, oldFile, old, cancellationToken).ConfigureAwait(false);
            module.Content = returnedContent;
            module.ManifestContent = text;
            if (activate) {
                // Activation syncs the configuration, reconciles removals, and updates the model
                // without serializing it again.
                await SynchronizeAsync(cancellationToken).ConfigureAwait(false);
                await ReconcileModuleRemovalsAsync(cancellationToken).ConfigureAwait(false);
                await scope.ServiceProvider.GetRequiredService<IModelService<Module>>().UpdateAsync(new ModelOperationContext<Module>(module) { Serialize = false }).ConfigureAwait(false);
            }
            return module;
        }

        /// <summary>
        /// Returns a case-insensitive copy of the package keyed by normalized relative paths. The
        /// byte arrays are copied, so later changes to the caller's buffers do not affect it.
        /// </summary>
        Dictionary<string, byte[]> NormalizeModulePackagePaths(IReadOnlyDictionary<string, byte[]> source, string root, CancellationToken cancellationToken) {
            var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            var directories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in source) {
                cancellationToken.ThrowIfCancellationRequested();
                var path = GetRelativePath(pair.Key);
                // Each file must lie strictly under root, not be root itself, and not repeat
                // another path once case is ignored.
                if (!IsWithin(path, root) || path == root || !files.TryAdd(path, [.. pair.Value])) {
                    throw ModuleError("Collision");
                }

                // Every ancestor folder keeps the first spelling seen. "Modules/Foo/lib/a.ps1"
                // followed by "Modules/Foo/Lib/b.ps1" fails, because "Modules/Foo/Lib" matches
                // "Modules/Foo/lib" when case is ignored but differs from it exactly.
                var parts = path.Split('/');
                for (var index = 1; index < parts.Length; index++) {
                    var directory = string.Join('/', parts[..index]);
                    if (directories.TryGetValue(directory, out var existing)) {
                        if (existing != directory)
                            throw ModuleError("Collision");
                    }
                    else
                        directories[directory] = directory;
                }
            }
            return files;
        }

        /// <summary>
        /// Parses the manifest and requires the file to be exactly one pipeline whose only element
        /// is a hashtable literal; parse errors or any other statement shape are rejected.
        /// </summary>
        static (string Text, HashtableAst Manifest, Hashtable Data, Version Version) ParseAndValidateModuleManifest(IReadOnlyDictionary<string, byte[]> package, string manifest) {
            if (!package.TryGetValue(manifest, out var bytes)) {
                throw ModuleError("Layout");
            }

            var text = ConfigurationTextEncoding.Decode(bytes, manifest).Item1;
            var syntax = Parser.ParseInput(text, out _, out var errors);
            if (errors.Length != 0 || syntax.EndBlock?.Statements.Count != 1 || syntax.EndBlock.Statements[0] is not PipelineAst { PipelineElements.Count: 1 } pipeline ||
                pipeline.PipelineElements[0] is not CommandExpressionAst { Expression: HashtableAst manifestTable })
                throw ModuleError("Manifest");

            // For these keys, SafeGetValue throws InvalidOperationException when a value is not a
            // constant expression, so computed values such as subexpressions are refused here.
            foreach (var pair in manifestTable.KeyValuePairs) {
                var key = GetManifestKey(pair.Item1);
                if (new[] { "ModuleVersion", "RequiredModules", "PrivateData", "NestedModules" }.Contains(key, StringComparer.OrdinalIgnoreCase)) {
                    try {
                        pair.Item2.SafeGetValue();
                    }
                    catch (InvalidOperationException) {
                        throw ModuleError("Manifest");
                    }
                }
            }

            var moduleData = ReadModuleManifestData(text, "RootModule", "ModuleVersion", "RequiredModules", "PrivateData", "NestedModules");
            // ModuleVersion must parse as a Version.
            if (moduleData is null || !Version.TryParse(moduleData["ModuleVersion"]?.ToString(), out var moduleVersion)) {
                throw ModuleError("Manifest");
            }

            var manifestVersionPath = manifest.Split('/');
            // In a versioned layout the folder must equal Version.ToString(). Example: folder
            // "1.2.0" with ModuleVersion "1.2" fails, since "1.2" is not "1.2.0".
            if (manifestVersionPath.Length == 4 && moduleVersion.ToString() != manifestVersionPath[2]) {
                throw ModuleError("Manifest");
            }

            return (text, manifestTable, moduleData, moduleVersion);
        }

        /// <summary>
        /// Checks that every RootModule path and every file-like NestedModules entry resolves to a
        /// file inside the package. Returns the package path of the RootModule, or null when there
        /// is none.
        /// </summary>
        string ValidateModuleReferences(HashtableAst manifestTable, Hashtable data, string root, IReadOnlyDictionary<string, byte[]> package) {
            var rootModuleValue = data["RootModule"] as string;
            string mainPath = null;
            // Reads RootModule paths from the syntax tree, skipping blank values; each one must
            // resolve inside root and exist in the package.
            foreach (var value in manifestTable.KeyValuePairs.Where(pair => GetManifestKey(pair.Item1)?.Equals("RootModule", StringComparison.OrdinalIgnoreCase) == true)
                    .SelectMany(pair => RootModulePaths(pair.Item2))) {
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                var path = GetModuleReferencePath(root, value);
                if (!IsWithin(path, root) || !package.ContainsKey(path))
                    throw ModuleError("Manifest");
                // Only the value matching the parsed RootModule string becomes the returned main
                // path.
                if (rootModuleValue == value)
                    mainPath = path;
            }

            var nested = data["NestedModules"] as string;
            // NestedModules may be a single string, a list, or a list of hashtables whose
            // ModuleName is used. A blank entry is an error.
            foreach (var value in nested is null ? (data["NestedModules"] as IEnumerable)?.Cast<object>() ?? Array.Empty<object>() : new object[] { nested }) {
                var reference = value is Hashtable nestedData ? nestedData["ModuleName"]?.ToString() : value?.ToString();
                if (string.IsNullOrWhiteSpace(reference))
                    throw ModuleError("Manifest");
                // Only references with a .psm1, .psd1, .dll or .ps1 extension must be in the
                // package; a bare module name is not checked here.
                if (new[] { ".psm1", ".psd1", ".dll", ".ps1" }.Contains(Path.GetExtension(reference), StringComparer.OrdinalIgnoreCase)) {
                    var resolved = GetModuleReferencePath(root, reference);
                    if (!IsWithin(resolved, root) || !package.ContainsKey(resolved))
                        throw ModuleError("Manifest");
                }
            }

            return mainPath;
        }

    }
}
