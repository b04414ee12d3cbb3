/*
 * Projects database-held configuration into the repository directory as files and keeps a JSON
 * manifest under .universal that maps each projected relative path to the SHA-256 hash or hashes
 * it last wrote. ProjectAsync gathers scripts and ConfigurationFile rows into an in-memory set of
 * files, checks module packages for collisions and loaded assemblies, and writes a pending
 * manifest that merges old and new hashes. Only then does it write changed files, delete stale
 * ones that still match a recorded hash, and store the final manifest. GetRelativePath validates
 * every path along the way, and the _gate semaphore lets only one projection run at a time.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Configuration;

[Service(typeof(IConfigurationFileSync), ServiceLifetime.Singleton)]
public partial class ConfigurationFileSync(IServiceProvider services, IConfigurationService configuration, IConfigurationPersistencePolicy policy) : IConfigurationFileSync
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Manifest location relative to the repository. GetRelativePath rejects this path, so no
    /// resource can own it.
    /// </summary>
    private const string ManifestPath = ".universal/.database-files.json";
    private const string TemporaryPrefix = ".psu-config-sync-";
    /// <summary>
    /// Entries are keyed case-insensitively. Each projection removes the ones whose path is neither
    /// owned nor present in the next manifest.
    /// </summary>
    private readonly Dictionary<string, ProjectionFailure> _projectionFailures = new(StringComparer.OrdinalIgnoreCase);
    private const string ModulePackages = ".universal/.database-modules";

    /// <summary>
    /// When this is false, both SynchronizeAsync and ProjectAsync return before taking the gate.
    /// </summary>
    public bool Enabled => policy.IsDatabase<Script>();

    public string GetRelativePath(string path) => GetRelativePath(path, null);

    /// <summary>
    /// Turns a path into a repository-relative, forward-slash path or throws. For example,
    /// "Scripts\a.ps1" becomes "Scripts/a.ps1", while an absolute path outside the repository
    /// yields "../..." and is rejected. When checkedDirectories is given, directories already
    /// verified in the current pass are not checked again.
    /// </summary>
    private string GetRelativePath(string path, HashSet<string>? checkedDirectories)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var repository = Path.TrimEndingDirectorySeparator(Path.GetFullPath(configuration.RepositoryDirectory));
        var normalized = path.Replace('\\', '/');
        // Traversal segments are rejected before normalization, because GetFullPath would
        // otherwise collapse them silently.
        if (normalized.Split('/').Any(segment => segment is "." or ".."))
            throw new InvalidOperationException("Managed file paths cannot contain traversal segments.");
        path = normalized.Replace('/', Path.DirectorySeparatorChar);
        var full = Path.GetFullPath(Path.IsPathFullyQualified(path) ? path : Path.Combine(repository, path));
        var relative = Path.GetRelativePath(repository, full).Replace('\\', '/');
        // Results longer than 450 characters are refused.
        if (relative.Length > 450) throw new InvalidOperationException("Managed file paths cannot exceed 450 characters.");
        // Rejects escapes from the repository, drive or stream colons, and segments ending in a
        // dot or space.
        if (Path.IsPathRooted(relative) || relative is "." or ".." || relative.StartsWith("../", StringComparison.Ordinal) || relative.Contains(':') || relative.Split('/').Any(segment => segment.EndsWith('.') || segment.EndsWith(' ')))
            throw new InvalidOperationException("Managed files must be contained in the repository.");
        foreach (var segment in relative.Split('/')) {
            // Only the part before the first dot is compared, so "nul.txt" gives "NUL" and
            // "COM1.log" gives "COM1". Both are Windows reserved device names and are rejected.
            var name = segment.Split('.')[0].ToUpperInvariant();
            if (segment.Any(character => character < ' ' || "<>\"|?*".Contains(character)) || name is "CON" or "PRN" or "AUX" or "NUL" ||
                name.Length == 4 && (name.StartsWith("COM") || name.StartsWith("LPT")) && name[3] is >= '1' and <= '9')
                throw new InvalidOperationException("Managed file names must be portable between supported server platforms.");
        }
        // Walks from the target up to the repository root and rejects any existing ancestor that
        // is a reparse point. Ancestors that do not exist yet are skipped, because they will be
        // created.
        for (var parent = full; parent is not null; parent = Path.GetDirectoryName(parent)) {
            if (string.Equals(Path.TrimEndingDirectorySeparator(parent), repository, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) || checkedDirectories?.Contains(parent) == true) break;
            if (!Path.Exists(parent)) continue;
            var attributes = File.GetAttributes(parent);
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Managed files cannot traverse symbolic links or junctions.");
            if ((attributes & FileAttributes.Directory) != 0) checkedDirectories?.Add(parent);
        }
        // Synchronization temporaries, the manifest and anything inside a .git segment are
        // reserved.
        if (IsSynchronizationTemporary(Path.GetFileName(relative)) || relative.Equals(ManifestPath, StringComparison.OrdinalIgnoreCase) ||
            relative.Split('/').Any(segment => segment.Equals(".git", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("This path is reserved for configuration bookkeeping.");
        return relative;
    }

    public async Task SynchronizeAsync(CancellationToken cancellationToken = default)
    {
        if (!Enabled) return;
        // Runs the projection through ExecuteWriteAsync, and the lambda returns true once
        // ProjectAsync completes.
        var result = await ExecuteWriteAsync(async () => { await ProjectAsync(cancellationToken).ConfigureAwait(false); return true; }, cancellationToken).ConfigureAwait(false);
    }

    private async Task ProjectAsync(CancellationToken cancellationToken)
    {
        if (!Enabled) return;
        // Projections are serialized, so the manifest and repository files are never written by
        // two passes at once.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            using var scope = services.CreateScope();
            // The Pause handle is held until the method exits, so every repository write below
            // happens while it is active.
            using var _ = scope.ServiceProvider.GetRequiredService<IConfigurationSystemWatcher>().Pause();
            SweepTemporaryFiles(cancellationToken);
            // The comparer follows the platform's file-system case sensitivity, because it caches
            // real directory paths.
            var checkedDirectories = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var paths = scope.ServiceProvider.GetRequiredService<IPathService>();
            var files = new Dictionary<string, ProjectedFile>(StringComparer.OrdinalIgnoreCase);
            var ownedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var failedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Falls back to "utf-8-bom" when no settings row exists or its FileEncoding is null.
            var encodingName = database.Settings.FirstOrDefault()?.FileEncoding ?? "utf-8-bom";

            (Encoding Encoding, bool Bom) encoding = ConfigurationTextEncoding.Projection(encodingName, "FileEncoding");
            // Encodes the text with the configured encoding and prepends the preamble when Bom is
            // set. The exact output bytes are hashed, so the hash matches what HashFileAsync later
            // computes for the written file. TryAdd keeps the first projection registered for a
            // path.
            void Add(string gitPath, string text, string kind, string name, int id)
            {
                var content = Encoding.UTF8.GetBytes(text);
                var preamble = encoding.Bom ? new byte[] { 0xEF, 0xBB, 0xBF } : [];
                var output = new byte[preamble.Length + encoding.Encoding.GetByteCount(text)];
                Buffer.BlockCopy(preamble, 0, output, 0, preamble.Length);
                var written = encoding.Encoding.GetBytes(text, 0, text.Length, output, preamble.Length);
                Array.Resize(ref content, preamble.Length + written);
                var hash = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(output));
                ownedPaths.Add(GetRelativePath(gitPath));
                files.TryAdd(gitPath, new ProjectedFile(hash, () => Task.FromResult(output)));
            }

            // Scripts that are read-only, come from a source module, or have a Module set are not
            // projected. A managed script with null content aborts the whole pass.
            foreach (var script in await database.Scripts.GetAsync().ConfigureAwait(false)) {
                if (!Managed(script) || !string.IsNullOrWhiteSpace(script.Module)) continue;
                var path = paths.GetScriptPath(script);
                var content = script.Content ?? throw new InvalidOperationException($"Script '{script.Name}' has no database content. Save its content explicitly before execution.");
                Add(path, content, "Script", script.Name, script.Id);
            }
            var assets = database.GetTable<ConfigurationFile>();
            // Only Id, ContentHash and Path are loaded here. Content is read later, through the
            // ProjectedFile delegate, and only for files that need writing.
            var metadata = await assets.QuerySingleAsync(q => q.Select(asset => new { asset.Id, asset.ContentHash, asset.Path }).ToArrayAsync(cancellationToken)).ConfigureAwait(false);
            // Package rows are read only when some asset lies under ModulePackages, and packages
            // marked Removed are dropped.
            var modulePackages = metadata.Any(asset => IsWithin(asset.Path, ModulePackages))
                ? [.. (await assets.WhereAsync(asset => asset.Path.StartsWith(".universal/.database-modules/")).ConfigureAwait(false)).ToArray().Select(ReadPackage).Where(package => !package.Removed)]
                : Array.Empty<ModulePackage>();
            var moduleFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each package's validated manifest must match the package root and must be one of its
            // files. Every file must sit under that root and appear in only one package, otherwise
            // the pass throws Collision.
            foreach (var package in modulePackages) {
                var (name, root) = ValidateModuleManifest(package.Manifest);
                if (root != package.Root || !package.Files.ContainsKey(name)) throw ModuleError("Manifest");
                foreach (var file in package.Files) {
                    if (!IsWithin(GetRelativePath(file.Key), root) || !moduleFiles.TryAdd(file.Key, file.Value)) throw ModuleError("Collision");
                }
            }
            foreach (var asset in metadata) {
                cancellationToken.ThrowIfCancellationRequested();
                // Package records are not projected as files themselves.
                if (IsWithin(asset.Path, ModulePackages)) continue;
                // Any asset under Modules/ must be listed by a package with the same hash,
                // otherwise the pass throws Manifest.
                if (asset.Path.StartsWith("Modules/", StringComparison.OrdinalIgnoreCase) && (!moduleFiles.TryGetValue(asset.Path, out var moduleHash) || moduleHash != asset.ContentHash))
                    throw ModuleError("Manifest");
                var hash = asset.ContentHash;
                // When the hash is missing, it is computed from the loaded content. A count query
                // then confirms the row still has the same Timestamp and ContentHash, and a count
                // other than 1 means the row changed mid-pass.
                if (hash is null) {
                    var existing = await assets.GetAsync(asset.Id).ConfigureAwait(false) ?? throw new IOException("A managed file changed during synchronization.");
                    hash = ConfigurationChangeHash.ComputeSha(existing.Content);
                    var current = await assets.QuerySingleAsync(q => q.Where(item => item.Id == asset.Id && item.Timestamp == existing.Timestamp && item.ContentHash == existing.ContentHash).CountAsync(cancellationToken)).ConfigureAwait(false);
                    if (current != 1) throw new IOException("A managed file changed during synchronization.");
                }
                var gitPath = GetRelativePath(asset.Path, checkedDirectories);
                // A path that a script already claimed, or a duplicate asset path, is an ownership
                // conflict.
                if (!ownedPaths.Add(gitPath)) throw new InvalidOperationException($"Multiple configuration resources own '{gitPath}'.");
                if (!files.TryAdd(gitPath, new ProjectedFile(hash, async () => (await assets.GetAsync(asset.Id).ConfigureAwait(false))?.Content ?? throw new IOException("A managed file changed during synchronization.")))) throw new InvalidOperationException($"Multiple configuration resources own '{gitPath}'.");
            }
            var manifest = Path.Combine(configuration.RepositoryDirectory, ManifestPath);
            // Validates the .universal directory chain against reparse points before the manifest
            // is read or written.
            GetRelativePath(Path.Combine(".universal", "ownership-check"), checkedDirectories);
            if (File.Exists(manifest) && (File.GetAttributes(manifest) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("The managed-file manifest cannot be a symbolic link.");
            var previous = File.Exists(manifest)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(manifest, cancellationToken).ConfigureAwait(false)) ?? throw new InvalidDataException("The managed-file manifest is invalid.")
                : new Dictionary<string, string>();
            // The deserialized dictionary is re-keyed case-insensitively, so path comparisons
            // match the other collections here.
            var previousOwnership = new Dictionary<string, string>(previous, StringComparer.OrdinalIgnoreCase);
            var next = files.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Hash, StringComparer.OrdinalIgnoreCase);
            foreach (var path in failedPaths) if (previousOwnership.TryGetValue(path, out var owner)) next[path] = owner;
            // Drops failure entries for paths this pass no longer projects.
            foreach (var key in _projectionFailures.Keys.Where(path => !ownedPaths.Contains(path) && !next.ContainsKey(path)).ToArray()) _projectionFailures.Remove(key);
            // Module files may not be placed inside the package bookkeeping directory.
            if (moduleFiles.Any(pair => IsWithin(GetRelativePath(pair.Key), ModulePackages))) throw ModuleError("Manifest");
            // A module file that the manifest never owned, but that already exists on disk with a
            // different hash, is not overwritten, and the pass throws Collision.
            foreach (var pair in moduleFiles) { var original = Path.Combine(configuration.RepositoryDirectory, GetRelativePath(pair.Key)); if (!previousOwnership.ContainsKey(pair.Key) && File.Exists(original) && await HashFileAsync(original, cancellationToken).ConfigureAwait(false) != pair.Value) throw ModuleError("Collision"); }
            // A .dll whose on-disk bytes differ from the package and that is loaded from that
            // exact location in this process throws Restart.
            foreach (var pair in moduleFiles) { var original = Path.Combine(configuration.RepositoryDirectory, GetRelativePath(pair.Key).Replace('/', Path.DirectorySeparatorChar)); if (pair.Key.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && File.Exists(original) && await HashFileAsync(original, cancellationToken).ConfigureAwait(false) != pair.Value && AppDomain.CurrentDomain.GetAssemblies().Any(assembly => !assembly.IsDynamic && assembly.Location.Equals(original, StringComparison.OrdinalIgnoreCase))) throw ModuleError("Restart"); }
            // A previously owned file under ModulePackages that still matches a recorded hash and
            // is loaded as an assembly also throws Restart.
            foreach (var pair in previousOwnership.Where(pair => IsWithin(GetRelativePath(pair.Key), ModulePackages))) { var original = Path.Combine(configuration.RepositoryDirectory, GetRelativePath(pair.Key).Replace('/', Path.DirectorySeparatorChar)); if (File.Exists(original) && pair.Value.Split('|').Contains(await HashFileAsync(original, cancellationToken).ConfigureAwait(false)) && AppDomain.CurrentDomain.GetAssemblies().Any(assembly => !assembly.IsDynamic && assembly.Location.Equals(original, StringComparison.OrdinalIgnoreCase))) throw ModuleError("Restart"); }
            // Retain the previous owner until its file has been repaired from the database.
            var pending = new Dictionary<string, string>(previousOwnership, StringComparer.OrdinalIgnoreCase);
            // Merges old and new hashes with '|'. For example, previous "A" and next "B" give
            // "A|B", and previous "A" with next "A" stays "A". Paths that are only in previous
            // keep their old value.
            foreach (var pair in next) pending[pair.Key] = previousOwnership.TryGetValue(pair.Key, out var owner) ? string.Join('|', owner.Split('|').Append(pair.Value).Distinct()) : pair.Value;
            // The pending manifest is written before any file, so an interrupted pass still
            // records both the old and new hashes of every path it may have touched.
            if (!previousOwnership.OrderBy(kvp => kvp.Key).SequenceEqual(pending.OrderBy(kvp => kvp.Key)))
                await WriteAtomicAsync(manifest, JsonSerializer.SerializeToUtf8Bytes(pending), cancellationToken).ConfigureAwait(false);

            // A file is rewritten only when it is missing or its hash differs, and its content is
            // fetched only then.
            foreach (var file in files) {
                cancellationToken.ThrowIfCancellationRequested();
                var path = Path.Combine(configuration.RepositoryDirectory, GetRelativePath(file.Key, checkedDirectories));
                if (!File.Exists(path) || await HashFileAsync(path, cancellationToken).ConfigureAwait(false) != file.Value.Hash)
                    await WriteAtomicAsync(path, await file.Value.ReadAsync().ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
            }
            // Paths the manifest owned before but that are no longer projected, excluding
            // ModulePackages, are candidates for removal.
            foreach (var pair in previousOwnership.Where(pair => !ownedPaths.Contains(GetRelativePath(pair.Key)) && !IsWithin(pair.Key, ModulePackages))) {
                var path = Path.Combine(configuration.RepositoryDirectory, GetRelativePath(pair.Key, checkedDirectories));
                if (!File.Exists(path)) continue;
                var hash = await HashFileAsync(path, cancellationToken).ConfigureAwait(false);
                // A file is deleted only if its current hash is one of the recorded hashes, so a
                // file edited outside this process is left in place.
                if (pair.Value.Split('|').Contains(hash)) File.Delete(path);
            }
            // The final manifest keeps just this pass's hashes and is written only when it differs
            // from pending.
            if (!pending.OrderBy(kvp => kvp.Key).SequenceEqual(next.OrderBy(kvp => kvp.Key)))
                await WriteAtomicAsync(manifest, JsonSerializer.SerializeToUtf8Bytes(next), cancellationToken).ConfigureAwait(false);

        } finally {
            _gate.Release();
        }
    }

    /// <summary>
    /// A model is managed only when it is writable and has no source module.
    /// </summary>
    private static bool Managed(IConfigurationModel model) => !model.ReadOnly && string.IsNullOrWhiteSpace(model.SourceModule);

    /// <summary>
    /// Matches names made of TemporaryPrefix, a 32-digit "N"-format GUID and ".tmp". Any other
    /// name, even with the same prefix and suffix, is not treated as a temporary.
    /// </summary>
    private static bool IsSynchronizationTemporary(string name) => name.StartsWith(TemporaryPrefix, StringComparison.OrdinalIgnoreCase) && name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) &&
        Guid.TryParseExact(name[TemporaryPrefix.Length..^4], "N", out _);

    /// <summary>
    /// Iterative depth-first walk of the repository that deletes synchronization temporaries last
    /// written more than a day ago. Reparse points are never followed, and directories named .git
    /// or Modules are skipped at any depth.
    /// </summary>
    private void SweepTemporaryFiles(CancellationToken cancellationToken)
    {
        if (!Directory.Exists(configuration.RepositoryDirectory)) return;
        var cutoff = DateTime.UtcNow.AddDays(-1);
        var stack = new Stack<string>();
        stack.Push(configuration.RepositoryDirectory);
        while (stack.TryPop(out var parent)) {
            foreach (var path in Directory.EnumerateFileSystemEntries(parent)) {
                cancellationToken.ThrowIfCancellationRequested();
                var attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
                if ((attributes & FileAttributes.Directory) != 0) {
                    var name = Path.GetFileName(path);
                    if (!name.Equals(".git", StringComparison.OrdinalIgnoreCase) && !name.Equals("Modules", StringComparison.OrdinalIgnoreCase)) stack.Push(path);
                    continue;
                }
                if (!IsSynchronizationTemporary(Path.GetFileName(path)) || File.GetLastWriteTimeUtc(path) >= cutoff) continue;
                // A concurrent process may still own the temporary. Keep it for that creator.
                try { using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Delete); File.Delete(path); }
                catch (IOException exception) when ((exception.HResult & 0xffff) is 11 or 32 or 33)
                { services.GetRequiredService<ILogger<ConfigurationFileSync>>().LogDebug(exception, "Skipping an active materialization file {Path}", path); }
            }
        }
    }

    /// <summary>
    /// Returns the Base64 SHA-256 of the file, the same format Add produces and the manifest
    /// stores, so values compare directly.
    /// </summary>
    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return Convert.ToBase64String(await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken)
            .ConfigureAwait(false));
    }
}
