using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Platform;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Configuration;

/// <summary>
/// The database-mode projection: in Database persistence mode the database holds the
/// configuration and this writes it into the repository folder, where it can be read, edited and
/// versioned. Each projected file is owned by a resource (a configuration script's text, a
/// script, an endpoint, an app, a stored file); the manifest .universal/.database-files.json
/// records the hashes of the files written, so that a later projection replaces or removes only
/// files it wrote and never a file edited by hand since.
/// </summary>
public partial class ConfigurationFileSync
{
    internal ILogger Logger => _services.GetRequiredService<ILogger<ConfigurationFileSync>>();

    private enum ExportFileChange
    {
        Written,
        Deleted,
        Unchanged
    }

    private struct ExportFiles
    {
        public Dictionary<string, string> result;
    }

    /// <summary>
    /// Runs a write of the configuration under the configuration file lock of the database, so
    /// that writes of several nodes and a projection never interleave.
    /// </summary>
    public Task<T> ExecuteWriteAsync<T>(Func<Task<T>> operation, CancellationToken cancellationToken = default)
    {
        using var scope = _services.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        return ConfigurationFileMutation.RunAsync(database, this, operation, cancellationToken, Logger);
    }

    private static bool Managed(IConfigurationModel model) => !model.ReadOnly && string.IsNullOrWhiteSpace(model.SourceModule);

    /// <summary>
    /// Only names of the form prefix, 32-digit GUID, ".tmp" count as temporaries, so user files
    /// sharing the prefix are never taken for them.
    /// </summary>
    private static bool IsSynchronizationTemporary(string name) => name.StartsWith(TemporaryPrefix, StringComparison.OrdinalIgnoreCase) &&
        name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) && Guid.TryParseExact(name[TemporaryPrefix.Length..^4], "N", out _);

    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        return ConfigurationChangeHash.ComputeSha(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Writes through a temporary file beside the target, so a reader never sees half a file.
    /// </summary>
    private static async Task WriteAtomicAsync(string path, byte[] content, CancellationToken cancellationToken, bool durable = false)
    {
        var directory = Path.GetDirectoryName(path) ?? throw new InvalidOperationException("A managed file must have a parent directory.");
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, TemporaryPrefix + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, durable ? FileOptions.WriteThrough : FileOptions.None))
            {
                await stream.WriteAsync(content, cancellationToken).ConfigureAwait(false);
            }

            File.Move(temporary, path, true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    private (Encoding Encoding, bool Bom) FileEncoding(IDatabase database)
    {
        return ConfigurationTextEncoding.Projection(database.GetTable<Settings>().FirstOrDefault()?.FileEncoding ?? "utf-8-bom", "FileEncoding");
    }

    /// <summary>
    /// A file the projection writes: its owner, text (or stored bytes) and how an edit of it is
    /// saved back into the database.
    /// </summary>
    private sealed record OwnedFile(string Path, string Text, Func<Task<byte[]>> Bytes, Type ResourceType, long ResourceId, Func<string, Task> Save);

    /// <summary>
    /// Every file the database's configuration projects into the repository, by relative path.
    /// </summary>
    private async Task<Dictionary<string, OwnedFile>> GetOwnedFilesAsync(IServiceProvider provider, CancellationToken cancellationToken)
    {
        var database = provider.GetRequiredService<IDatabase>();
        var paths = provider.GetRequiredService<IPathService>();
        var files = new Dictionary<string, OwnedFile>(StringComparer.OrdinalIgnoreCase);
        void Add(string path, string text, Type type, long id, Func<string, Task> save)
        {
            if (path == null || text == null)
            {
                return;
            }

            var relative = GetRelativePath(path);
            if (!files.TryAdd(relative, new OwnedFile(relative, text, null, type, id, save)))
            {
                throw new InvalidOperationException($"Multiple configuration resources own '{relative}'.");
            }
        }

        foreach (var script in provider.GetServices<IConfigurationScript>().Where(m => !string.IsNullOrEmpty(m.FileName)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            Add(".universal/" + script.FileName, script.GetText(), script.Type, 0, null);
        }

        foreach (var script in (await database.Scripts.GetAsync().ConfigureAwait(false)).Where(m => Managed(m) && string.IsNullOrWhiteSpace(m.Module)))
        {
            Add(paths.GetScriptPath(script), script.Content, typeof(Script), script.Id, async text =>
            {
                script.Content = text;
                await provider.GetRequiredService<IModelService<Script>>().UpdateAsync(new ModelOperationContext<Script>(script) { Serialize = false });
            });
        }

        foreach (var endpoint in (await database.Endpoints.GetAsync().ConfigureAwait(false)).Where(m => Managed(m) && !string.IsNullOrEmpty(m.Path)))
        {
            Add(paths.GetEndpointPath(endpoint), endpoint.ScriptBlock, typeof(Endpoint), endpoint.Id, async text =>
            {
                endpoint.ScriptBlock = text;
                await provider.GetRequiredService<IModelService<Endpoint>>().UpdateAsync(new ModelOperationContext<Endpoint>(endpoint) { Serialize = false });
            });
        }

        foreach (var app in (await database.Dashboards.GetAsync().ConfigureAwait(false)).Where(Managed))
        {
            Add(paths.GetItemPath(app.FilePath ?? Path.Combine("dashboards", app.Name, app.Name + ".ps1")), app.Content, typeof(Dashboard), app.Id, async text =>
            {
                app.Content = text;
                await provider.GetRequiredService<IModelService<Dashboard>>().UpdateAsync(new ModelOperationContext<Dashboard>(app) { Serialize = false });
            });
        }

        var assets = database.GetTable<ConfigurationFile>();
        foreach (var asset in await assets.GetAsync().ConfigureAwait(false))
        {
            if (IsWithin(asset.Path, ModulePackages) || files.ContainsKey(asset.Path))
            {
                continue;
            }

            var id = asset.Id;
            files[GetRelativePath(asset.Path)] = new OwnedFile(asset.Path, null, async () => (await assets.GetAsync(id).ConfigureAwait(false))?.Content
                ?? throw new IOException("A managed file changed during synchronization."), typeof(ConfigurationFile), id, null);
        }

        return files;
    }

    private async Task<Dictionary<string, string>> ReadManifestAsync(CancellationToken cancellationToken)
    {
        var manifest = Path.Combine(_configurationService.RepositoryDirectory, ManifestPath);
        if (File.Exists(manifest) && (File.GetAttributes(manifest) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidOperationException("The managed-file manifest cannot be a symbolic link.");
        }

        var stored = File.Exists(manifest)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(manifest, cancellationToken).ConfigureAwait(false)) ?? throw new InvalidDataException("The managed-file manifest is invalid.")
            : new Dictionary<string, string>();
        return new Dictionary<string, string>(stored, StringComparer.OrdinalIgnoreCase);
    }

    private Task WriteManifestAsync(Dictionary<string, string> manifest, CancellationToken cancellationToken, bool durable = false)
    {
        return WriteAtomicAsync(Path.Combine(_configurationService.RepositoryDirectory, ManifestPath), JsonSerializer.SerializeToUtf8Bytes(manifest), cancellationToken, durable);
    }

    /// <summary>
    /// Writes the database's configuration into the repository. Files whose hash already matches
    /// are left alone; files the last projection wrote and that nothing owns any more are removed
    /// unless edited since. An export (summary given) backs up every file it replaces and returns
    /// the backup folder.
    /// </summary>
    private async Task<string> ProjectAsync(CancellationToken cancellationToken, bool allowCredentials = false, bool durable = false, bool snapshotExistingFiles = false, string? backupPath = null, ExportSummary? summary = null)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string backupDirectory = null;
            using var backup = summary != null ? BeginExportBackup(backupPath, out backupDirectory, summary) : null;
            using var scope = _services.CreateScope();
            using var pause = scope.ServiceProvider.GetService<IConfigurationSystemWatcher>()?.Pause();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var encoding = FileEncoding(database);
            var owned = await GetOwnedFilesAsync(scope.ServiceProvider, cancellationToken).ConfigureAwait(false);
            var previous = await ReadManifestAsync(cancellationToken).ConfigureAwait(false);
            var next = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var file in owned.Values)
            {
                cancellationToken.ThrowIfCancellationRequested();
                byte[] bytes;
                try
                {
                    bytes = file.Text != null ? ConfigurationTextEncoding.Encode(file.Text, file.Path, encoding.Encoding, encoding.Bom) : await file.Bytes().ConfigureAwait(false);
                }
                catch (System.ComponentModel.DataAnnotations.ValidationException exception)
                {
                    // Text the repository's encoding can't hold keeps its last written file.
                    var failure = new ProjectionFailure(ConfigurationChangeHash.ComputeSha(file.Text), encoding.Encoding.WebName, file.ResourceType.Name, file.Path, file.ResourceId);
                    if (!_projectionFailures.TryGetValue(file.Path, out var recorded) || recorded != failure)
                    {
                        _projectionFailures[file.Path] = failure;
                        Logger.LogError(exception, "Skipped invalid configuration text for {ResourceType} at {Path}.", file.ResourceType.Name, file.Path);
                    }

                    if (previous.TryGetValue(file.Path, out var kept))
                    {
                        next[file.Path] = kept;
                    }

                    continue;
                }

                _projectionFailures.Remove(file.Path);
                var hash = ConfigurationChangeHash.ComputeSha(bytes);
                next[file.Path] = hash;
                var path = Path.Combine(_configurationService.RepositoryDirectory, file.Path);
                if (File.Exists(path) && await HashFileAsync(path, cancellationToken).ConfigureAwait(false) == hash)
                {
                    summary?.Record(file.Path, ExportFileChange.Unchanged);
                    continue;
                }

                if (snapshotExistingFiles)
                {
                    SnapshotExportFile(file.Path);
                }

                await WriteAtomicAsync(path, bytes, cancellationToken, durable).ConfigureAwait(false);
                summary?.Record(file.Path, ExportFileChange.Written);
            }

            // Files the last projection wrote and nothing owns now go, unless edited by hand since.
            foreach (var stale in previous.Where(m => !next.ContainsKey(m.Key)))
            {
                var path = Path.Combine(_configurationService.RepositoryDirectory, GetRelativePath(stale.Key));
                var current = File.Exists(path) ? await HashFileAsync(path, cancellationToken).ConfigureAwait(false) : null;
                if (current == null || !stale.Value.Split('|').Any(m => m == current))
                {
                    continue;
                }

                if (snapshotExistingFiles)
                {
                    SnapshotExportFile(stale.Key);
                }

                File.Delete(path);
                summary?.Record(stale.Key, ExportFileChange.Deleted);
            }

            if (!previous.OrderBy(m => m.Key).SequenceEqual(next.OrderBy(m => m.Key)))
            {
                await WriteManifestAsync(next, cancellationToken, durable).ConfigureAwait(false);
            }

            return backupDirectory;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Writes one text into the repository and records it in the manifest.
    /// </summary>
    private async Task<bool> WriteAndRecordAsync(string relative, string content, bool snapshotExistingFiles = false)
    {
        using var scope = _services.CreateScope();
        var encoding = FileEncoding(scope.ServiceProvider.GetRequiredService<IDatabase>());
        var bytes = ConfigurationTextEncoding.Encode(content, relative, encoding.Encoding, encoding.Bom);
        var path = Path.Combine(_configurationService.RepositoryDirectory, relative);
        var hash = ConfigurationChangeHash.ComputeSha(bytes);
        if (File.Exists(path) && await HashFileAsync(path, default).ConfigureAwait(false) == hash)
        {
            _exportBackup?.Summary.Record(relative, ExportFileChange.Unchanged);
            return true;
        }

        if (snapshotExistingFiles)
        {
            SnapshotExportFile(relative);
        }

        await WriteAtomicAsync(path, bytes, default).ConfigureAwait(false);
        var manifest = await ReadManifestAsync(default).ConfigureAwait(false);
        manifest[relative] = hash;
        await WriteManifestAsync(manifest, default).ConfigureAwait(false);
        _exportBackup?.Summary.Record(relative, ExportFileChange.Written);
        return true;
    }

    public IReadOnlyDictionary<string, string> GetTextFiles()
    {
        using var scope = _services.CreateScope();
        var files = GetOwnedFilesAsync(scope.ServiceProvider, default).GetAwaiter().GetResult();
        return files.Values.Where(m => m.Text != null).ToDictionary(m => m.Path, m => m.Text, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Refuses a path that another resource's file already takes.
    /// </summary>
    public async Task ValidateResourcePathAsync(string path, Type resourceType, long resourceId)
    {
        var relative = GetRelativePath(path);
        using var scope = _services.CreateScope();
        var files = await GetOwnedFilesAsync(scope.ServiceProvider, default).ConfigureAwait(false);
        if (files.TryGetValue(relative, out var owner) && (owner.ResourceType != resourceType || owner.ResourceId != resourceId))
        {
            throw new InvalidOperationException($"The file '{relative}' belongs to another {owner.ResourceType.Name}.");
        }
    }

    public void ValidateText(string path, string content)
    {
        using var scope = _services.CreateScope();
        var encoding = FileEncoding(scope.ServiceProvider.GetRequiredService<IDatabase>());
        ConfigurationTextEncoding.Encode(content, path, encoding.Encoding, encoding.Bom);
    }

    public string DecodeText(string path, byte[] content) => ConfigurationTextEncoding.Decode(content, path).Text;

    /// <summary>
    /// An encoding the files can be written in; none means the default, UTF-8 with a byte order mark.
    /// </summary>
    public Task ValidateEncodingAsync(string encoding)
    {
        if (encoding != null)
        {
            ConfigurationTextEncoding.Projection(encoding, "FileEncoding");
        }

        return Task.CompletedTask;
    }

    public async Task<string> ReadTextAsync(string path, CancellationToken cancellationToken = default)
    {
        var relative = GetRelativePath(path);
        using var scope = _services.CreateScope();
        var files = await GetOwnedFilesAsync(scope.ServiceProvider, cancellationToken).ConfigureAwait(false);
        if (files.TryGetValue(relative, out var file))
        {
            return file.Text ?? DecodeText(relative, await file.Bytes().ConfigureAwait(false));
        }

        var full = Path.Combine(_configurationService.RepositoryDirectory, relative);
        return File.Exists(full) ? DecodeText(relative, await File.ReadAllBytesAsync(full, cancellationToken).ConfigureAwait(false)) : null;
    }

    /// <summary>
    /// Saves the text of a file into the database (the resource that owns it, or a stored file)
    /// and projects it; returns the new ETag, or null when the file changed since expectedETag.
    /// </summary>
    public Task<string> SaveTextAsync(string path, string content, string expectedETag = null, CancellationToken cancellationToken = default)
    {
        return ExecuteWriteAsync(async () =>
        {
            var relative = GetRelativePath(path);
            ValidateText(relative, content);
            using var scope = _services.CreateScope();
            var files = await GetOwnedFilesAsync(scope.ServiceProvider, cancellationToken).ConfigureAwait(false);
            files.TryGetValue(relative, out var owner);
            if (!string.IsNullOrWhiteSpace(expectedETag) && expectedETag != "*")
            {
                var current = owner == null ? null : owner.Text ?? DecodeText(relative, await owner.Bytes().ConfigureAwait(false));
                var etag = current == null ? ConfigurationChangeHash.MissingFileETag : ConfigurationChangeHash.ComputeETag(current);
                if (!expectedETag.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Any(m => m == etag))
                {
                    return null;
                }
            }

            if (owner?.Save != null)
            {
                await owner.Save(content).ConfigureAwait(false);
            }
            else if (owner == null || owner.ResourceType == typeof(ConfigurationFile))
            {
                var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
                var encoding = FileEncoding(database);
                await SaveAssetAsync(database, relative, ConfigurationTextEncoding.Encode(content, relative, encoding.Encoding, encoding.Bom), true).ConfigureAwait(false);
            }
            else
            {
                throw new InvalidOperationException($"The file '{relative}' is written from its configuration; change the configuration instead.");
            }

            await ProjectAsync(cancellationToken).ConfigureAwait(false);
            return ConfigurationChangeHash.ComputeETag(content);
        }, cancellationToken);
    }

    private static async Task SaveAssetAsync(IDatabase database, string relative, byte[] content, bool overwrite)
    {
        var table = database.GetTable<ConfigurationFile>();
        var existing = await table.FirstOrDefaultAsync(file => file.Path.ToLower() == relative.ToLower()).ConfigureAwait(false);
        if (existing == null)
        {
            await table.InsertAsync(new ConfigurationFile { Path = relative, Content = content, ContentHash = ConfigurationChangeHash.ComputeSha(content) }).ConfigureAwait(false);
            return;
        }

        if (!overwrite)
        {
            throw new IOException($"The file '{relative}' already exists.");
        }

        existing.Content = content;
        existing.ContentHash = ConfigurationChangeHash.ComputeSha(content);
        await table.UpdateAsync(existing).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores a file in the database and projects it.
    /// </summary>
    public Task WriteAsync(string path, byte[] content, bool overwrite, CancellationToken cancellationToken = default)
    {
        return ExecuteWriteAsync(async () =>
        {
            var relative = GetRelativePath(path);
            using var scope = _services.CreateScope();
            await SaveAssetAsync(scope.ServiceProvider.GetRequiredService<IDatabase>(), relative, content, overwrite).ConfigureAwait(false);
            await ProjectAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Removes a stored file, or the files of a folder, from the database and the repository.
    /// </summary>
    public Task DeleteAsync(string path, CancellationToken cancellationToken = default)
    {
        return ExecuteWriteAsync(async () =>
        {
            var relative = GetRelativePath(path);
            using var scope = _services.CreateScope();
            var table = scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<ConfigurationFile>();
            var stored = (await table.GetAsync().ConfigureAwait(false)).Where(m => IsWithin(m.Path, relative)).ToArray();
            var owned = await GetOwnedFilesAsync(scope.ServiceProvider, cancellationToken).ConfigureAwait(false);
            if (owned.Values.Any(m => IsWithin(m.Path, relative) && m.ResourceType != typeof(ConfigurationFile)))
            {
                throw new InvalidOperationException($"'{relative}' holds files written from the configuration; remove the configuration instead.");
            }

            foreach (var file in stored)
            {
                await table.DeleteAsync(file).ConfigureAwait(false);
            }

            await ProjectAsync(cancellationToken).ConfigureAwait(false);
            var full = Path.Combine(_configurationService.RepositoryDirectory, relative);
            if (Directory.Exists(full) && !Directory.EnumerateFileSystemEntries(full).Any())
            {
                Directory.Delete(full);
            }

            return true;
        }, cancellationToken);
    }
}
