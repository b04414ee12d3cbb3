/*
 * Database-backed configuration file editing: it writes, deletes and checks moves against
 * ConfigurationFile rows, and it imports, reads and publishes PowerShell module packages, each
 * described by a JSON record stored under ModulePackages. Each public entry point normalizes its
 * path with ValidateEdit or GetRelativePath. Most then run their body through ExecuteWriteAsync,
 * open a service scope and resolve IDatabase from it. Path matching ignores case throughout:
 * lookups lower-case both sides, and IsWithin treats a path as inside a directory when it equals
 * the directory or starts with it plus '/'. Module publishing goes from the manifest layout check
 * through path normalization, manifest parsing, reference and collision checks and the commit to
 * synchronization.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Management.Automation.Language;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Configuration
{
    public partial class ConfigurationFileSync : IConfigurationFileSync
    {
        /// <summary>
        /// Stores content at path as a database configuration file. When a record with the same
        /// path in any case already exists, overwrite decides between updating that record and
        /// throwing IOException.
        /// </summary>
        public async Task WriteAsync(string path, byte[] content, bool overwrite, CancellationToken cancellationToken = default)
        {
            string relative = ValidateEdit(path, false);
            await ExecuteWriteAsync(async () =>
            {
                using IServiceScope scope = agh.CreateScope();
                IDatabase database = scope.ServiceProvider.GetRequiredService<IDatabase>();
                // Cancellation is checked only here, before the transaction starts; the token is
                // not passed into SaveAssetAsync.
                cancellationToken.ThrowIfCancellationRequested();
                await SaveAssetAsync(database, relative, content, overwrite);
                return true;
            }, cancellationToken);
        }

        /// <summary>
        /// The lookup and the insert or update run inside one transaction, so the existence check
        /// and the write see the same state. A new record keeps path in its given case. An existing
        /// record keeps its stored path and only its Content changes: writing 'A/b.ps1' over a
        /// stored 'a/B.ps1' leaves the path 'a/B.ps1'.
        /// </summary>
        private static async Task SaveAssetAsync(IDatabase database, string path, byte[] content, bool overwrite)
        {
            await database.ExecuteInTransactionAsync(async transaction =>
            {
                string comparison = path.ToLowerInvariant();
                // The query lower-cases the stored path, and the argument was lower-cased with
                // ToLowerInvariant, so 'Dash.ps1' matches 'dash.PS1'.
                ConfigurationFile record = transaction.FirstOrDefault<ConfigurationFile>(file => file.Path.ToLower() == comparison);

                if (record is null)
                {
                    await transaction.InsertAsync(new ConfigurationFile() { Path = path, Content = content });
                }
                else
                {
                    if (!overwrite)
                        throw new IOException("The file already exists.");

                    record.Content = content;
                    await transaction.UpdateAsync(record);
                }
            });
        }

        /// <summary>
        /// Deletes one database-native file record. When no record matches, path is treated as a
        /// directory of repository items, and their files and directories are deleted from disk
        /// after ValidateDirectoryDeletionAsync has checked them. With neither a record nor owned
        /// items at or under path, it throws FileNotFoundException.
        /// </summary>
        public async Task DeleteAsync(string path, CancellationToken cancellationToken = default)
        {
            string relative = ValidateEdit(path, false);
            await ExecuteWriteAsync(async () =>
            {
                using IServiceScope scope = agh.CreateScope();
                IDatabase database = scope.ServiceProvider.GetRequiredService<IDatabase>();
                string comparison = relative.ToLowerInvariant();
                ConfigurationFile record = await database.GetTable<ConfigurationFile>().FirstOrDefaultAsync(file => file.Path.ToLower() == comparison);

                if (record is null)
                {
                    // Owned descendants are repository item paths equal to the target or under it.
                    // IsWithin gets the lower-cased target but compares ignoring case anyway.
                    List<string> ownedDescendants = RepositoryItems().Select(item => item.RelativePath).Where(item => IsWithin(item, comparison)).ToList();
                    if (ownedDescendants.Count > 0)
                    {
                        // Validation runs before anything is deleted, so a local-only file, a
                        // symbolic link or a changed hash aborts the whole delete with nothing
                        // removed.
                        List<string> childDirectories = await ValidateDirectoryDeletionAsync(relative, ownedDescendants, cancellationToken);
                        foreach (string child in childDirectories)
                            await RecordDestructiveEditAsync(child).ConfigureAwait(false);
                        // Paths are taken longest first, so deeper entries go before their
                        // parents. Directory entries are recorded here, but File.Delete is only
                        // called on non-directories; directories are left for the pass below.
                        foreach (string child in ownedDescendants.OrderByDescending(child => child.Length))
                        {
                            await RecordDestructiveEditAsync(child).ConfigureAwait(false);
                            if (!Directory.Exists(GetAbsolutePath(child)))
                                File.Delete(GetAbsolutePath(child));
                        }
                        // Directory.Delete without recursion needs each directory to be empty by
                        // now. Longest-first order removes children before parents, so 'a/b/c'
                        // goes before 'a/b'.
                        foreach (string child in childDirectories.OrderByDescending(child => child.Length))
                            Directory.Delete(GetAbsolutePath(child));
                        // The target directory itself is removed only when nothing is left in it.
                        if (Directory.Exists(GetAbsolutePath(relative)) && !Directory.EnumerateFileSystemEntries(GetAbsolutePath(relative)).Any())
                            Directory.Delete(GetAbsolutePath(relative));
                        return true;
                    }

                    ClearUnknownDestructiveEdits(relative);
                    throw new FileNotFoundException($"'{relative}' is not a database-native configuration file.");
                }

                // A record exists: the destructive edit is recorded before the row is deleted, and
                // the result of database.DeleteAsync becomes the result of the write.
                await RecordDestructiveEditAsync(relative);
                return await database.DeleteAsync(record);
            }, cancellationToken);
        }

        /// <summary>
        /// Walks directory recursively and returns the relative paths of the subdirectories it
        /// finds. It throws when an entry is a reparse point or a device, when a file is not in
        /// ownedPaths, or when a file's SHA-256 differs from the hash the manifest stores for it.
        /// The manifest maps relative paths to hex digests. A missing manifest gives an empty map,
        /// so any owned file then fails the revision check.
        /// </summary>
        private async Task<List<string>> ValidateDirectoryDeletionAsync(string directory, IEnumerable<string> ownedPaths, CancellationToken cancellationToken)
        {
            HashSet<string> owned = ownedPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
            string manifest = Path.Combine(agi.RepositoryDirectory, ManifestPath);
            GetRelativePath(Path.Combine(".universal", "ownership-check"));
            // A manifest that is a reparse point is rejected before it is read.
            if (File.Exists(manifest) && (File.GetAttributes(manifest) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("The managed-file manifest cannot be a symbolic link.");
            Dictionary<string, string> ownership = File.Exists(manifest)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(manifest, cancellationToken))
                  ?? throw new InvalidDataException("The managed-file manifest is invalid.")
                : new Dictionary<string, string>();
            // The deserialized map is rewrapped with a case-insensitive comparer, so lookups by
            // relative path ignore case.
            ownership = new Dictionary<string, string>(ownership, StringComparer.OrdinalIgnoreCase);
            var directories = new List<string>();
            async Task validateAsync(string current)
            {
                string absolute = GetAbsolutePath(current);
                foreach (string entry in Directory.EnumerateFileSystemEntries(absolute))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    FileAttributes attributes = File.GetAttributes(entry);
                    // An entry that is a reparse point, or a non-directory flagged as a device,
                    // stops the walk.
                    if ((attributes & FileAttributes.ReparsePoint) != 0 || (!Directory.Exists(entry) && (attributes & FileAttributes.Device) != 0))
                        throw new InvalidOperationException($"'{GetRelativePath(entry)}' is a non-regular synchronized repository entry.");
                    // Subdirectories are collected parent before child; DeleteAsync sorts them by
                    // length before deleting.
                    if (Directory.Exists(entry))
                        directories.Add(GetRelativePath(entry));
                }
                foreach (string relative in Directory.GetFiles(absolute).Select(GetRelativePath))
                {
                    if (!owned.Contains(relative))
                        throw new InvalidOperationException("The source configuration directory contains local-only content.");
                    string file = GetAbsolutePath(relative);
                    if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidOperationException($"'{relative}' is a symbolic link.");
                    string digest;
                    await using (FileStream stream = File.OpenRead(file))
                        digest = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).ToLowerInvariant();
                    // The stream hash is hex-encoded and lower-cased, then compared ignoring case
                    // with the manifest value. A file with no manifest entry fails the same way as
                    // a changed file.
                    if (!ownership.TryGetValue(relative, out string expected) || !digest.Equals(expected, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("The source configuration file revision changed.");
                }
                // Recursion happens after the current directory's files are checked, so the tree
                // is checked depth-first.
                foreach (string child in Directory.EnumerateDirectories(absolute))
                    await validateAsync(GetRelativePath(child));
            }
            await validateAsync(directory);
            return directories;
        }

        /// <summary>
        /// Checks whether source can be moved or copied to destination. Both paths must pass
        /// ValidateEdit and must not contain each other. The source must be a database file, or a
        /// real existing directory with owned content. The destination must not already hold
        /// synchronized content, and if it exists it must be replaceable under overwrite. A
        /// case-only rename without copy, such as 'Scripts/a.ps1' to 'Scripts/A.ps1', skips the
        /// overlap checks.
        /// </summary>
        public async Task MoveAsync(string source, string destination, bool overwrite, bool copy = false, CancellationToken cancellationToken = default)
        {
            source = ValidateEdit(source, false);
            destination = ValidateEdit(destination, false);
            // caseOnlyMove is true when the two paths differ ordinally but match ignoring case,
            // and it is never true for a copy.
            bool caseOnlyMove = !copy && !source.Equals(destination, StringComparison.Ordinal) && source.Equals(destination, StringComparison.OrdinalIgnoreCase);
            if (!caseOnlyMove && (IsWithin(destination, source) || IsWithin(source, destination)))
                throw new InvalidOperationException("Source and destination cannot overlap.");
            await ExecuteWriteAsync(async () =>
            {
                using IServiceScope scope = agh.CreateScope();
                IDatabase database = scope.ServiceProvider.GetRequiredService<IDatabase>();
                SpecialRepositoryItem(source);
                SpecialRepositoryItem(destination);
                string sourcePath = source.ToLowerInvariant();
                string destinationPath = destination.ToLowerInvariant();
                var files = await database.GetTable<ConfigurationFile>().ToListAsync();
                // Directories are sorted longest first. The owned set mixes file record paths with
                // these directory paths and compares them ignoring case.
                var ownedDirectories = (await RepositoryDirectoriesAsync(cancellationToken).ConfigureAwait(false)).OrderByDescending(path => path.Length).ToList();
                HashSet<string> owned = files.Select(file => file.Path).Concat(ownedDirectories).ToHashSet(StringComparer.OrdinalIgnoreCase);
                HashSet<string> ownedFilePaths = files.Select(file => GetAbsolutePath(file.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                string absoluteSource = GetAbsolutePath(source);
                string absoluteDestination = GetAbsolutePath(destination);
                string? parent = Path.GetDirectoryName(absoluteDestination);
                // Rejects a destination whose parent directory is not longer than the repository
                // directory, so 'a.ps1' at the repository root is refused while 'Scripts/a.ps1'
                // passes.
                if (parent is null || parent.Length <= agi.RepositoryDirectory.Length)
                    throw new ArgumentException("The destination path is not valid.");

                ConfigurationFile sourceFile = files.FirstOrDefault(file => file.Path.ToLowerInvariant() == sourcePath);
                bool sourceIsFile = sourceFile != null;
                if (!sourceIsFile)
                {
                    string path = absoluteSource;
                    // With no matching record, the source must be an existing directory that is
                    // not a reparse point, is not also a file and is not flagged as a device.
                    if (!(Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) || File.Exists(path) || (File.GetAttributes(path) & FileAttributes.Device) != 0)
                        throw new FileNotFoundException($"'{source}' is not an existing synchronized repository directory.");
                }

                List<string> sourceEntries = new List<string> { source };
                if (!sourceIsFile)
                    sourceEntries.AddRange(Directory.EnumerateFileSystemEntries(absoluteSource, "*", SearchOption.AllDirectories).Select(GetRelativePath));
                // The move is blocked by any source entry that is the manifest path or the
                // ModulePackages directory itself, and by any source under ModulePackages.
                if (sourceEntries.Any(path => path.Equals(ManifestPath, StringComparison.OrdinalIgnoreCase) || (ModulePackages + "/").Equals(path + "/", StringComparison.OrdinalIgnoreCase) || source.StartsWith(ModulePackages + "/", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("Managed database-file manifest files cannot be moved directly.");
                // At least one source entry must be owned, so a directory holding only local files
                // is refused.
                if (!sourceEntries.Any(path => owned.Contains(path)))
                    throw new FileNotFoundException($"'{source}' is not an existing database-managed configuration item.");

                // For a move that is not case-only, with distinct lower-cased paths, a file record
                // or owned directory at or under the destination blocks it.
                if (!caseOnlyMove && (files.Any(file => sourcePath != destinationPath && IsWithin(file.Path.ToLowerInvariant(), destinationPath)) || ownedDirectories.Any(directory => sourcePath != destinationPath && IsWithin(directory.ToLowerInvariant(), destinationPath))))
                    throw new IOException("The destination already contains synchronized repository content.");

                if (File.Exists(absoluteDestination) || Directory.Exists(absoluteDestination))
                {
                    // For a case-only rename, the existing destination must be the source itself:
                    // the same parent directory, the same name ignoring case, and the same kind,
                    // file or directory.
                    if (caseOnlyMove)
                    {
                        FileSystemInfo item = File.Exists(absoluteDestination) ? new FileInfo(absoluteDestination) : new DirectoryInfo(absoluteDestination);
                        if (!Path.GetDirectoryName(item.FullName)!.Equals(Path.GetDirectoryName(absoluteSource), StringComparison.OrdinalIgnoreCase) ||
                            !Path.GetFileName(item.FullName).Equals(Path.GetFileName(destination), StringComparison.OrdinalIgnoreCase))
                            throw new IOException("The source and destination case variants must be the same repository item.");
                        if ((sourceIsFile && (FileAttributes.Directory & item.Attributes) != 0) || (!sourceIsFile && File.Exists(item.FullName)) || (File.GetAttributes(item.FullName) & FileAttributes.Device) != 0)
                            throw new IOException("The source and destination case variants must be the same repository item.");
                    }
                    else
                    {
                        // Any other existing destination needs overwrite. A file source may
                        // replace only a non-link file that is itself a database record. A
                        // directory source may replace only a directory whose files are all
                        // database records and which holds no manifest or package content.
                        if (!overwrite)
                            throw new IOException("The destination already exists.");
                        if (sourceIsFile)
                        {
                            if (Directory.Exists(absoluteDestination) || !File.Exists(absoluteDestination))
                                throw new InvalidOperationException("The destination is not an overwriteable synchronized repository file.");
                            FileInfo item = new FileInfo(absoluteDestination);
                            if ((item.Attributes & FileAttributes.ReparsePoint) != 0 || !ownedFilePaths.Contains(item.FullName))
                                throw new InvalidOperationException("The destination is not an overwriteable synchronized repository file.");
                        }
                        else
                        {
                            if (File.Exists(absoluteDestination))
                                throw new InvalidOperationException("The destination is not an overwriteable synchronized repository file.");
                            List<string> entries = new List<string> { destination };
                            if (!caseOnlyMove)
                            {
                                if (!Directory.Exists(absoluteDestination))
                                    throw new InvalidOperationException("The destination is not an overwriteable synchronized repository directory.");
                                entries.AddRange(Directory.EnumerateFileSystemEntries(absoluteDestination, "*", SearchOption.AllDirectories).Select(GetRelativePath));
                            }
                            // Enumerated absolute file paths are matched, ignoring case, against
                            // the absolute paths of the database records.
                            if (Directory.EnumerateFiles(absoluteDestination, "*", SearchOption.AllDirectories).Any(item => !ownedFilePaths.Contains(item)) ||
                                entries.Any(entry => entry.Equals(ManifestPath, StringComparison.OrdinalIgnoreCase) || (ModulePackages + "/").Equals(entry + "/", StringComparison.OrdinalIgnoreCase) || destination.StartsWith(ModulePackages + "/", StringComparison.OrdinalIgnoreCase)))
                                throw new InvalidOperationException("The destination contains local-only or conflicting content.");
                        }
                    }
                }

                // Reaching this line means every check passed, and the body returns true.
                return true;
            }, cancellationToken);
        }

        /// <summary>
        /// True when path equals directory or starts with directory plus '/', ignoring case. The
        /// separator keeps 'Pages2/x' from counting as inside 'Pages'. Both arguments must use '/'
        /// as the separator.
        /// </summary>
        internal static bool IsWithin(string path, string directory)
        {
            return path.Equals(directory, StringComparison.OrdinalIgnoreCase) || path.StartsWith(directory + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Package records live at ModulePackages plus '/&lt;id&gt;.json', so id 7 gives
        /// ModulePackages + "/7.json".
        /// </summary>
        private static string PackagePath(long id) => $"{ModulePackages}/{id}.json";

        /// <summary>
        /// Deserializes the package JSON and rewraps Files with a case-insensitive comparer,
        /// because ReadModuleTextAsync looks files up by relative path in any case. JSON that
        /// deserializes to null throws the Manifest module error.
        /// </summary>
        private static ModulePackage ReadPackage(ConfigurationFile file)
        {
            ModulePackage package = System.Text.Json.JsonSerializer.Deserialize<ModulePackage>(file.Content) ?? throw ModuleError("Manifest");
            return package with { Files = new Dictionary<string, string>(package.Files, StringComparer.OrdinalIgnoreCase) };
        }

        /// <summary>
        /// Returns module.Path unchanged when synchronization is disabled or the path is already
        /// fully qualified. Otherwise it resolves the path under the repository directory through
        /// GetRelativePath. A null or blank path throws.
        /// </summary>
        public string GetModulePath(Module module)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(module.Path);
            return !Enabled || Path.IsPathFullyQualified(module.Path)
                ? module.Path
                : Path.Combine(agi.RepositoryDirectory, GetRelativePath(module.Path));
        }

        /// <summary>
        /// Maps the ModuleId of each non-removed package to the SHA of its stored JSON.
        /// PublishModuleCoreAsync compares this same value with expectedRevision. Two live packages
        /// with the same ModuleId make ToDictionary throw.
        /// </summary>
        public async Task<IReadOnlyDictionary<long, string>> GetModuleRevisionsAsync(CancellationToken cancellationToken = default)
        {
            using IServiceScope scope = agh.CreateScope();
            IUaQueryable<ConfigurationFile> files = await scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<ConfigurationFile>()
                .WhereAsync(file => file.Path.StartsWith(ModulePackages + "/")).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return files.ToArray().Where(file => !ReadPackage(file).Removed)
                .ToDictionary(file => ReadPackage(file).ModuleId, file => ConfigurationChangeHash.ComputeSha(file.Content));
        }

        /// <summary>
        /// Loads the package record for module.Id and reads its manifest text into ManifestContent.
        /// When RootModule names a .psm1 file, that script is read into Content; any other
        /// RootModule leaves Content null. A missing package throws External, and an unreadable
        /// manifest throws Manifest.
        /// </summary>
        public async Task PopulateModuleContentAsync(Module module, CancellationToken cancellationToken = default)
        {
            using IServiceScope scope = agh.CreateScope();
            ConfigurationFile record = await GetPackageAsync(scope.ServiceProvider.GetRequiredService<IDatabase>(), module.Id).ConfigureAwait(false)
                ?? throw ModuleError("External");
            ModulePackage package = ReadPackage(record);
            module.ManifestContent = await ReadTextAsync(package.Manifest, cancellationToken).ConfigureAwait(false) ?? throw ModuleError("Manifest");
            string? rootModule = ReadModuleManifestData(module.ManifestContent, "RootModule")?["RootModule"] as string;
            module.Content = rootModule?.EndsWith(".psm1", StringComparison.OrdinalIgnoreCase) == true
                ? await ReadTextAsync(GetModuleReferencePath(package.Root, rootModule), cancellationToken).ConfigureAwait(false)
                : null;
        }

        /// <summary>
        /// Matches the path exactly against PackagePath(id), not ignoring case as file lookups do.
        /// ImportModuleAsync passes id 0 when no module exists.
        /// </summary>
        private async Task<ConfigurationFile?> GetPackageAsync(IDatabase database, long id)
        {
            return await database.GetTable<ConfigurationFile>()
                .FirstOrDefaultAsync(file => file.Path == PackagePath(id)).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the text of a file owned by the owner's source module package. path must lie
        /// inside SourceModuleBase. Exactly one non-removed package must have that root and a
        /// manifest whose second segment equals SourceModule. The stored file's SHA must match the
        /// hash the package records for it. A path the package does not list returns null.
        /// </summary>
        public Task<string?> ReadModuleTextAsync(IConfigurationModel owner, string path, CancellationToken cancellationToken = default)
        {
            return ExecuteWriteAsync<string?>(async () =>
            {
                if (!Enabled || string.IsNullOrWhiteSpace(owner.SourceModule) || string.IsNullOrWhiteSpace(owner.SourceModuleBase))
                    throw ModuleError("External");
                string root = GetRelativePath(owner.SourceModuleBase);
                string relative = GetRelativePath(path);
                if (!IsWithin(relative, root))
                    throw ModuleError("External");
                using IServiceScope scope = agh.CreateScope();
                var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
                // SingleOrDefault throws InvalidOperationException if two packages match, and the
                // External error is thrown if none does.
                ModulePackage package = (await database.GetTable<ConfigurationFile>()
                        .WhereAsync(file => file.Path.StartsWith(ModulePackages + "/")).ConfigureAwait(false))
                    .ToArray().Select(ReadPackage)
                    .SingleOrDefault(package => !package.Removed && package.Root.Equals(root, StringComparison.OrdinalIgnoreCase) && package.Manifest.Split('/')[1].Equals(owner.SourceModule, StringComparison.OrdinalIgnoreCase)) ?? throw ModuleError("External");
                if (!package.Files.TryGetValue(relative, out string? hash))
                    return null;
                // Recovers the key in its stored case, because the database lookup below compares
                // paths exactly.
                string ownedPath = package.Files.Keys.Single(file => file.Equals(relative, StringComparison.OrdinalIgnoreCase));
                ConfigurationFile record = await database.GetTable<ConfigurationFile>().FirstOrDefaultAsync(file => file.Path == ownedPath).ConfigureAwait(false);
                // A missing record or a hash mismatch means the package no longer matches the
                // stored file, and is reported as a Manifest error.
                if (record is null || ConfigurationChangeHash.ComputeSha(record.Content) != hash)
                    throw ModuleError("Manifest");
                cancellationToken.ThrowIfCancellationRequested();
                return ConfigurationTextEncoding.Decode(record.Content, relative).Content;
            }, cancellationToken);
        }

        /// <summary>
        /// Accepts only 'Modules/&lt;Name&gt;/&lt;Name&gt;.psd1' or
        /// 'Modules/&lt;Name&gt;/&lt;Version&gt;/&lt;Name&gt;.psd1', with the 'Modules' segment in
        /// exact case and a version that parses. Returns the relative manifest path and its
        /// directory: 'Modules/Tools/1.2.0/Tools.psd1' gives root 'Modules/Tools/1.2.0'.
        /// </summary>
        private (string Manifest, string Root) ValidateModuleManifest(string path)
        {
            string relative = GetRelativePath(path);
            string[] parts = relative.Split('/');
            if (parts.Length is not (3 or 4) || parts[0] != "Modules" || !parts[^1].Equals(parts[1] + ".psd1", StringComparison.OrdinalIgnoreCase)
                || (parts.Length == 4 && !Version.TryParse(parts[2], out _)))
                throw ModuleError("Layout");
            return (relative, string.Join('/', parts[..^1]));
        }

        private static ValidationException ModuleError(string reason) => new(ConfigurationTextEncoding.ModuleError(reason));

        /// <summary>
        /// Turns a module directory already on disk into a published module. If the directory has
        /// database records, owned items or redundant manifests directly in it, or an existing
        /// PowerShellUniversal module uses this manifest, it must match a live package with the
        /// same root and is republished with no new files. Otherwise every file under the directory
        /// is read and published with adoptLocal set.
        /// </summary>
        public async Task<Module> ImportModuleAsync(string manifestPath, CancellationToken cancellationToken = default)
        {
            if (!Enabled)
                throw ModuleError("Disabled");
            return await ExecuteWriteAsync(async () =>
            {
                var manifest = ValidateModuleManifest(manifestPath);
                string path = GetRelativePath(Path.GetDirectoryName(GetAbsolutePath(manifest.Manifest))!);
                using IServiceScope scope = agh.CreateScope();
                var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
                // The module directory must be a real directory, not a reparse point and not a
                // file.
                if (!(Directory.Exists(GetAbsolutePath(path)) && (File.GetAttributes(GetAbsolutePath(path)) & FileAttributes.ReparsePoint) == 0 && !File.Exists(GetAbsolutePath(path))))
                    throw ModuleError("Layout");
                IReadOnlyCollection<ConfigurationRedundantItem> redundantBefore = await GetRedundantItemsAsync(database).ConfigureAwait(false);
                // A redundant item anywhere under the module directory aborts the import.
                if (redundantBefore.Any(item => IsWithin(item.Path, path)))
                    throw ModuleError("Redundant");
                bool trackedRootFile = (await database.GetTable<ConfigurationFile>().WhereAsync(file => file.Path.ToLower() == path.ToLower() || EF.Functions.Like(file.Path, path + "/%")).ConfigureAwait(false)).Any();
                List<string> ownedDirectories = RepositoryItems().Select(item => item.RelativePath).Where(file => file.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)).ToList();
                var manifestAncestors = redundantBefore.Where(item => Path.GetDirectoryName(GetAbsolutePath(item.Path)) is string parent && parent == GetAbsolutePath(path));
                Module existingModule = await database.GetTable<Module>().FirstOrDefaultAsync(item => item.Path == manifest.Manifest).ConfigureAwait(false);
                if (trackedRootFile || ownedDirectories.Any() || manifestAncestors.Any() || existingModule?.Source == ConfigurationModelSource.PowerShellUniversal)
                {
                    ModulePackage existingPackage = (await GetPackageAsync(database, existingModule?.Id ?? 0).ConfigureAwait(false)) is ConfigurationFile recordedPackage ? ReadPackage(recordedPackage) : null;
                    // Republishing requires an existing module at exactly this manifest path with
                    // a live package rooted at the same directory; anything else is an External
                    // error.
                    if (existingModule is null || existingModule?.Path != manifest.Manifest || existingPackage is null || existingPackage.Removed ||
                        !path.Equals(existingPackage.Root, StringComparison.OrdinalIgnoreCase))
                        throw ModuleError("External");
                    var module = existingModule;
                    module.Loaded = false;
                    module.SourceModule = null;
                    module.SourceModuleBase = null;
                    // The republish passes no files and uses the SHA of the stored package JSON as
                    // the expected revision.
                    string existingRevision = ConfigurationChangeHash.ComputeSha((await GetPackageAsync(database, module.Id).ConfigureAwait(false))!.Content);
                    Module publishedModule = await PublishModuleAsync(module, new Dictionary<string, byte[]>(), existingRevision, cancellationToken).ConfigureAwait(false);
                    // Copies the published values back onto the module that is returned.
                    module.Id = publishedModule.Id;
                    module.Invalid = publishedModule.Invalid;
                    module.Path = publishedModule.Path;
                    module.Smokeable = publishedModule.Smokeable;
                    return module;
                }
                // Keys ignore case, so two files that differ only in case throw Collision.
                var package = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                await ReadLocalModuleDirectoryAsync(GetAbsolutePath(path), package, cancellationToken).ConfigureAwait(false);
                return await PublishModuleCoreAsync(new Module { Path = manifest.Manifest }, package, null, true, cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Recursively adds every file under directory to package, keyed by its repository-relative
        /// path. A key already present ignoring case throws Collision.
        /// </summary>
        private async Task ReadLocalModuleDirectoryAsync(string directory, Dictionary<string, byte[]> package, CancellationToken cancellationToken)
        {
            string root = GetRelativePath(directory);
            foreach (string absolute in Directory.EnumerateFileSystemEntries(directory))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string relative = GetRelativePath(absolute);
                // A subdirectory is read completely before the walk moves on, so files are added
                // depth-first in enumeration order.
                if (Directory.Exists(absolute))
                    await ReadLocalModuleDirectoryAsync(absolute, package, cancellationToken).ConfigureAwait(false);
                else if (!package.TryAdd(relative, await File.ReadAllBytesAsync(absolute, cancellationToken).ConfigureAwait(false)))
                    throw ModuleError("Collision");
            }
        }

        /// <summary>
        /// Public publish path. adoptLocal is false here, so a module that has an Id but no stored
        /// package is refused.
        /// </summary>
        public async Task<Module> PublishModuleAsync(Module module, IReadOnlyDictionary<string, byte[]> files, string expectedRevision = null, CancellationToken cancellationToken = default)
        {
            if (!Enabled) throw ModuleError("Disabled");
            return await ExecuteWriteAsync(() => PublishModuleCoreAsync(module, files, expectedRevision, false, cancellationToken), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Validates the manifest path, checks the stored package revision, then normalizes and
        /// parses the package and validates its references and collisions. It then fills the module
        /// metadata, commits, synchronizes, reconciles removals and updates the model. The watcher
        /// Pause handle is held until the method returns.
        /// </summary>
        private async Task<Module> PublishModuleCoreAsync(Module module, IReadOnlyDictionary<string, byte[]> source, string expectedRevision, bool adoptLocal, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(module);
            ArgumentNullException.ThrowIfNull(source);
            var validation = ValidateModuleManifest(module.Path ?? throw ModuleError("Layout"));
            string manifest = validation.Manifest;
            string root = validation.Root;
            using IServiceScope scope = agh.CreateScope();
            using IDisposable pause = scope.ServiceProvider.GetRequiredService<IConfigurationSystemWatcher>().Pause();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            ConfigurationFile oldFile = module.Id == 0 ? null : await GetPackageAsync(database, module.Id).ConfigureAwait(false);
            // A module with an Id but no package record is accepted only when local files are
            // being adopted.
            if (module.Id != 0 && oldFile is null && !adoptLocal) throw ModuleError("External");
            // Optimistic concurrency: expectedRevision must equal the SHA of the stored package
            // JSON, as GetModuleRevisionsAsync reports it. A null revision fails whenever a
            // package exists.
            if (oldFile is not null && expectedRevision != ConfigurationChangeHash.ComputeSha(oldFile.Content)) throw new ConfigurationModuleConflictException(ConfigurationTextEncoding.ModuleError("Conflict"));
            ModulePackage old = oldFile is null ? null : ReadPackage(oldFile);
            if (old?.Removed == true) throw ModuleError("External");
            var normalized = NormalizeModulePackagePaths(source, root, cancellationToken);
            string text; HashtableAst manifestTable; Hashtable data; Version manifestVersion;
            (text, manifestTable, data, manifestVersion) = ParseAndValidateModuleManifest(normalized, manifest);
            string rootPath = ValidateModuleReferences(manifestTable, data, root, normalized);
            string name = manifest.Split('/')[1];
            await ValidateModulePackageCollisionsAsync(database, scope.ServiceProvider, module, manifest, name, normalized, old, adoptLocal, cancellationToken).ConfigureAwait(false);
            ApplyModuleManifestMetadata(module, manifest, root, name, text, data, manifestVersion, rootPath, normalized);
            await ValidateActiveModuleSelectionAsync(database, scope.ServiceProvider, module, cancellationToken).ConfigureAwait(false);
            module.Loaded = false;
            var digests = normalized.ToDictionary(pair => pair.Key, pair => ConfigurationChangeHash.ComputeSha(pair.Value), StringComparer.OrdinalIgnoreCase);
            // Content and ManifestContent are cleared before the commit and restored after it,
            // with ManifestContent set to the parsed manifest text.
            string? returnedContent = module.Content; module.Content = null; module.ManifestContent = null;
            module = await CommitModulePackageAsync(database, module, manifest, root, name, normalized, digests, oldFile, old, cancellationToken).ConfigureAwait(false);
            module.Content = returnedContent; module.ManifestContent = text;
            // Synchronization and removal reconciliation run after the commit, then the model
            // update runs with Serialize turned off.
            await SynchronizeAsync(cancellationToken).ConfigureAwait(false);
            await ReconcileModuleRemovalsAsync(cancellationToken).ConfigureAwait(false);
            await scope.ServiceProvider.GetRequiredService<IModelService<Module>>().UpdateAsync(new ModelOperationContext<Module>(module) { Serialize = false }).ConfigureAwait(false);
            return module;
        }

        /// <summary>
        /// Copies source into a case-insensitive map of repository-relative paths, copying each
        /// byte array. Each path must be strictly inside root and unique ignoring case. Each parent
        /// directory must be spelled in one case across all files, so 'Modules/T/lib/a.ps1'
        /// together with 'Modules/T/Lib/b.ps1' throws Collision.
        /// </summary>
        private Dictionary<string, byte[]> NormalizeModulePackagePaths(IReadOnlyDictionary<string, byte[]> source, string root, CancellationToken cancellationToken)
        {
            var normalized = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            var directories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in source)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string relative = GetRelativePath(item.Key);
                if (!IsWithin(relative, root) || relative == root || !normalized.TryAdd(relative, item.Value.ToArray())) throw ModuleError("Collision");
                string[] parts = relative.Split('/');
                // Parents are the prefixes of one to n-1 segments, so 'Modules/T/x/y.ps1' records
                // 'Modules', 'Modules/T' and 'Modules/T/x'.
                for (int i = 1; i < parts.Length; i++)
                {
                    string parent = string.Join('/', parts[..i]);
                    if (directories.TryGetValue(parent, out string existing) && existing != parent) throw ModuleError("Collision");
                    directories[parent] = parent;
                }
            }
            return normalized;
        }

        /// <summary>
        /// The manifest must parse without errors into exactly one statement, a single hashtable
        /// expression. The values of ModuleVersion, RequiredModules, PrivateData and NestedModules
        /// are first checked with SafeGetValue, which refuses non-constant values. ModuleVersion
        /// must parse as a Version and, in a versioned layout, print exactly as the folder name, so
        /// folder '1.2' with version '1.2.0' fails.
        /// </summary>
        private static (string Text, HashtableAst Manifest, Hashtable Data, Version Version) ParseAndValidateModuleManifest(IReadOnlyDictionary<string, byte[]> package, string manifest)
        {
            if (!package.TryGetValue(manifest, out byte[] manifestBytes)) throw ModuleError("Layout");
            string manifestText = ConfigurationTextEncoding.Decode(manifestBytes, manifest).Content;
            ScriptBlockAst syntax = Parser.ParseInput(manifestText, out Token[] _, out ParseError[] manifestErrors);
            if (manifestErrors.Length != 0 || syntax.EndBlock?.Statements.Count != 1 || syntax.EndBlock.Statements[0] is not PipelineAst manifestPipeline ||
                manifestPipeline.PipelineElements?.Count != 1 || manifestPipeline.PipelineElements[0] is not CommandExpressionAst { Expression: HashtableAst manifestTable })
                throw ModuleError("Manifest");
            foreach (var pair in manifestTable.KeyValuePairs)
            {
                string? key = GetManifestKey(pair.Item1);
                if (new[] { "ModuleVersion", "RequiredModules", "PrivateData", "NestedModules" }.Contains(key, StringComparer.OrdinalIgnoreCase))
                {
                    try { pair.Item2.SafeGetValue(); }
                    catch (InvalidOperationException) { throw ModuleError("Manifest"); }
                }
            }
            Hashtable? data = ReadModuleManifestData(manifestText, "RootModule", "ModuleVersion", "RequiredModules", "PrivateData", "NestedModules");
            if (data is null || !Version.TryParse(data["ModuleVersion"]?.ToString(), out Version version)) throw ModuleError("Manifest");
            string[] parts = manifest.Split('/');
            if (parts.Length == 4 && version.ToString() != parts[2]) throw ModuleError("Manifest");
            return (manifestText, manifestTable, data, version);
        }

        /// <summary>
        /// Every non-blank RootModule value must resolve inside root to a package file; the one
        /// equal to the data's RootModule becomes the returned path, or null if none matches. Every
        /// NestedModules item, given as a string, list or hashtables with ModuleName, must be
        /// named. Items ending in .psm1, .psd1, .dll or .ps1 must be package files inside root,
        /// while bare module names are not checked.
        /// </summary>
        private string ValidateModuleReferences(HashtableAst manifestTable, Hashtable data, string root, IReadOnlyDictionary<string, byte[]> package)
        {
            string? rootName = data["RootModule"] as string; string? rootPath = null;
            foreach (var pair in manifestTable.KeyValuePairs.Where(pair => GetManifestKey(pair.Item1)?.Equals("RootModule", StringComparison.OrdinalIgnoreCase) == true))
                foreach (string name in RootModulePaths(pair.Item2))
                {
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    string path = GetModuleReferencePath(root, name);
                    if (!IsWithin(path, root) || !package.ContainsKey(path)) throw ModuleError("Manifest");
                    if (rootName == name) rootPath = path;
                }
            // A single string becomes a one-item list, and a missing value becomes an empty one.
            IEnumerable<object> nested = data["NestedModules"] is string one ? [one] : (data["NestedModules"] as IEnumerable)?.Cast<object>() ?? [];
            foreach (object item in nested)
            {
                string? name = item is Hashtable table ? table["ModuleName"]?.ToString() : item?.ToString();
                if (string.IsNullOrWhiteSpace(name)) throw ModuleError("Manifest");
                if (new[] { ".psm1", ".psd1", ".dll", ".ps1" }.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase))
                {
                    string path = GetModuleReferencePath(root, name);
                    if (!IsWithin(path, root) || !package.ContainsKey(path)) throw ModuleError("Manifest");
                }
            }
            return rootPath;
        }
    }
}
