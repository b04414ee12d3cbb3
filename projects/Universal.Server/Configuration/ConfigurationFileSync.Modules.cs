using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Management.Automation.Language;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Configuration;

/// <summary>
/// Modules in database mode: a module's files are stored files (Modules/&lt;Name&gt;/...) and a
/// package descriptor (.universal/.database-modules/&lt;id&gt;.json) lists them with their hashes.
/// A removed module keeps its descriptor, marked Removed, until ReconcileModuleRemovalsAsync
/// deletes the module. Moves of stored files are here too.
/// </summary>
public partial class ConfigurationFileSync
{
    /// <summary>
    /// Equal, or below with a "/" boundary, ignoring case: "Modules/Foo" is within "Modules", but
    /// "ModulesX" is not.
    /// </summary>
    internal static bool IsWithin(string path, string directory) => path.Equals(directory, StringComparison.OrdinalIgnoreCase) || path.StartsWith(directory + "/", StringComparison.OrdinalIgnoreCase);

    private static string PackagePath(long id) => $"{ModulePackages}/{id}.json";

    private static ValidationException ModuleError(string reason) => new(ConfigurationTextEncoding.ModuleError(reason));

    private static ModulePackage ReadPackage(ConfigurationFile file)
    {
        var package = JsonSerializer.Deserialize<ModulePackage>(file.Content) ?? throw ModuleError("Manifest");
        return package with { Files = new Dictionary<string, string>(package.Files, StringComparer.OrdinalIgnoreCase) };
    }

    private static async Task<IReadOnlyList<(ConfigurationFile File, ModulePackage Package)>> GetPackagesAsync(IDatabase database)
    {
        return (await database.GetTable<ConfigurationFile>().GetAsync().ConfigureAwait(false))
            .Where(file => IsWithin(file.Path, ModulePackages))
            .Select(file => (file, ReadPackage(file)))
            .ToArray();
    }

    public string GetModulePath(Module module)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(module.Path);
        return Enabled && !Path.IsPathFullyQualified(module.Path)
            ? Path.Combine(_configurationService.RepositoryDirectory, GetRelativePath(module.Path))
            : module.Path;
    }

    public async Task<IReadOnlyDictionary<long, string>> GetModuleRevisionsAsync(CancellationToken cancellationToken = default)
    {
        using var scope = _services.CreateScope();
        var packages = await GetPackagesAsync(scope.ServiceProvider.GetRequiredService<IDatabase>()).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        return packages.Where(m => !m.Package.Removed).ToDictionary(m => m.Package.ModuleId, m => m.Package.Revision);
    }

    private async Task<ModulePackage> GetPackageAsync(long moduleId)
    {
        using var scope = _services.CreateScope();
        return (await GetPackagesAsync(scope.ServiceProvider.GetRequiredService<IDatabase>()).ConfigureAwait(false))
            .Select(m => m.Package).FirstOrDefault(m => m.ModuleId == moduleId && !m.Removed);
    }

    /// <summary>
    /// Loads the manifest text, and the root module's text when it is a .psm1, into the module.
    /// </summary>
    public async Task PopulateModuleContentAsync(Module module, CancellationToken cancellationToken = default)
    {
        var package = await GetPackageAsync(module.Id).ConfigureAwait(false) ?? throw ModuleError("External");
        module.ManifestContent = await ReadTextAsync(package.Manifest, cancellationToken).ConfigureAwait(false) ?? throw ModuleError("Manifest");
        var root = ReadManifestData(module.ManifestContent)["RootModule"] as string;
        module.Content = root?.EndsWith(".psm1", StringComparison.OrdinalIgnoreCase) == true
            ? await ReadTextAsync(package.Root + "/" + root.Replace('\\', '/'), cancellationToken).ConfigureAwait(false)
            : null;
    }

    /// <summary>
    /// A file of the module the model comes from.
    /// </summary>
    public async Task<string?> ReadModuleTextAsync(IConfigurationModel owner, string path, CancellationToken cancellationToken = default)
    {
        using var scope = _services.CreateScope();
        var module = (await scope.ServiceProvider.GetRequiredService<IDatabase>().Modules.GetAsync().ConfigureAwait(false))
            .FirstOrDefault(m => m.Name.Equals(owner.SourceModule ?? owner.Module, StringComparison.OrdinalIgnoreCase));
        var package = module == null ? null : await GetPackageAsync(module.Id).ConfigureAwait(false);
        var relative = GetRelativePath(path);
        if (package == null || !package.Files.ContainsKey(relative))
        {
            throw ModuleError("External");
        }

        return await ReadTextAsync(relative, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The data of a module manifest (a .psd1 hashtable) without running it.
    /// </summary>
    private static Hashtable ReadManifestData(string text)
    {
        var ast = Parser.ParseInput(text, out _, out var errors);
        var table = ast.Find(m => m is HashtableAst, false) as HashtableAst;
        if (errors.Length > 0 || table == null)
        {
            throw ModuleError("Manifest");
        }

        return table.SafeGetValue() as Hashtable ?? throw ModuleError("Manifest");
    }

    /// <summary>
    /// Stores a module's files (paths relative to the repository, under Modules/&lt;Name&gt;/)
    /// and its package descriptor, replacing an earlier package of the module.
    /// </summary>
    public Task<Module> PublishModuleAsync(Module module, IReadOnlyDictionary<string, byte[]> files, string expectedRevision = null, CancellationToken cancellationToken = default)
    {
        return ExecuteWriteAsync(async () =>
        {
            using var scope = _services.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var package = files.ToDictionary(m => GetRelativePath(m.Key), m => m.Value, StringComparer.OrdinalIgnoreCase);
            var manifest = package.Keys.FirstOrDefault(m => Path.GetFileName(m).Equals(module.Name + ".psd1", StringComparison.OrdinalIgnoreCase)) ?? throw ModuleError("Manifest");
            var root = Path.GetDirectoryName(manifest)!.Replace('\\', '/');
            if (!IsWithin(root, "Modules") || package.Keys.Any(m => !IsWithin(m, root)))
            {
                throw ModuleError("Layout");
            }

            var data = ReadManifestData(DecodeText(manifest, package[manifest]));
            module.Version = data["ModuleVersion"] as string ?? module.Version;
            module.Path = manifest;
            module.ManifestContent = DecodeText(manifest, package[manifest]);

            var modules = database.GetTable<Module>();
            if ((await modules.GetAsync().ConfigureAwait(false)).Any(m => m.Id != module.Id && m.Name.Equals(module.Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw ModuleError("Collision");
            }

            var previous = (await GetPackagesAsync(database).ConfigureAwait(false)).FirstOrDefault(m => module.Id != 0 && m.Package.ModuleId == module.Id);
            if (expectedRevision != null && previous.Package?.Revision != expectedRevision)
            {
                throw ModuleError("Conflict");
            }

            module = module.Id == 0 ? await modules.InsertAsync(module).ConfigureAwait(false) : module;
            if (previous.File != null)
            {
                await modules.UpdateAsync(module).ConfigureAwait(false);
            }

            foreach (var file in package)
            {
                await SaveAssetAsync(database, file.Key, file.Value, true).ConfigureAwait(false);
            }

            var assets = database.GetTable<ConfigurationFile>();
            foreach (var stale in previous.Package?.Files.Keys.Where(m => !package.ContainsKey(m)) ?? Enumerable.Empty<string>())
            {
                var asset = await assets.FirstOrDefaultAsync(m => m.Path == stale).ConfigureAwait(false);
                if (asset != null)
                {
                    await assets.DeleteAsync(asset).ConfigureAwait(false);
                }
            }

            var descriptor = new ModulePackage(module.Id, manifest, root, package.ToDictionary(m => m.Key, m => ConfigurationChangeHash.ComputeSha(m.Value)), Guid.NewGuid().ToString("N"), module.Extension);
            await SaveAssetAsync(database, PackagePath(module.Id), JsonSerializer.SerializeToUtf8Bytes(descriptor), true).ConfigureAwait(false);
            await ProjectAsync(cancellationToken).ConfigureAwait(false);
            return module;
        }, cancellationToken);
    }

    /// <summary>
    /// Stores the module folder of a manifest in the repository as a package.
    /// </summary>
    public async Task<Module> ImportModuleAsync(string manifestPath, CancellationToken cancellationToken = default)
    {
        var relative = GetRelativePath(manifestPath);
        var folder = Path.Combine(_configurationService.RepositoryDirectory, Path.GetDirectoryName(relative)!);
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            files[GetRelativePath(file)] = await File.ReadAllBytesAsync(file, cancellationToken).ConfigureAwait(false);
        }

        using var scope = _services.CreateScope();
        var name = Path.GetFileNameWithoutExtension(relative);
        var module = (await scope.ServiceProvider.GetRequiredService<IDatabase>().Modules.GetAsync().ConfigureAwait(false)).FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? new Module { Name = name };
        return await PublishModuleAsync(module, files, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Saves edits of the module's manifest and root module text into its package.
    /// </summary>
    public async Task<Module> SaveModuleAsync(Module module, CancellationToken cancellationToken = default)
    {
        var package = await GetPackageAsync(module.Id).ConfigureAwait(false) ?? throw ModuleError("External");
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        using (var scope = _services.CreateScope())
        {
            var assets = scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<ConfigurationFile>();
            foreach (var path in package.Files.Keys)
            {
                files[path] = (await assets.FirstOrDefaultAsync(m => m.Path == path).ConfigureAwait(false))?.Content ?? throw ModuleError("Manifest");
            }
        }

        if (module.ManifestContent != null)
        {
            files[package.Manifest] = System.Text.Encoding.UTF8.GetBytes(module.ManifestContent);
        }

        var root = ReadManifestData(module.ManifestContent ?? DecodeText(package.Manifest, files[package.Manifest]))["RootModule"] as string;
        if (module.Content != null && root?.EndsWith(".psm1", StringComparison.OrdinalIgnoreCase) == true)
        {
            files[package.Root + "/" + root.Replace('\\', '/')] = System.Text.Encoding.UTF8.GetBytes(module.Content);
        }

        return await PublishModuleAsync(module, files, package.Revision, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the module's files and marks its package removed.
    /// </summary>
    public Task DeleteModuleAsync(Module module, CancellationToken cancellationToken = default)
    {
        return ExecuteWriteAsync(async () =>
        {
            using var scope = _services.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var (descriptor, package) = (await GetPackagesAsync(database).ConfigureAwait(false)).FirstOrDefault(m => m.Package.ModuleId == module.Id);
            if (descriptor == null)
            {
                throw ModuleError("External");
            }

            var assets = database.GetTable<ConfigurationFile>();
            foreach (var path in package.Files.Keys)
            {
                var asset = await assets.FirstOrDefaultAsync(m => m.Path == path).ConfigureAwait(false);
                if (asset != null)
                {
                    await assets.DeleteAsync(asset).ConfigureAwait(false);
                }
            }

            descriptor.Content = JsonSerializer.SerializeToUtf8Bytes(package with { Files = new Dictionary<string, string>(), Removed = true });
            await assets.UpdateAsync(descriptor).ConfigureAwait(false);
            await ProjectAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Moves (or copies) stored files; files written from a resource move with the resource.
    /// </summary>
    public Task MoveAsync(string source, string destination, bool overwrite, bool copy = false, CancellationToken cancellationToken = default)
    {
        return ExecuteWriteAsync(async () =>
        {
            var from = GetRelativePath(source);
            var to = GetRelativePath(destination);
            using var scope = _services.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var owned = await GetOwnedFilesAsync(scope.ServiceProvider, cancellationToken).ConfigureAwait(false);
            if (owned.Values.Any(m => IsWithin(m.Path, from) && m.ResourceType != typeof(ConfigurationFile)))
            {
                throw new InvalidOperationException($"'{from}' holds files written from the configuration; move the configuration instead.");
            }

            var assets = database.GetTable<ConfigurationFile>();
            var moving = (await assets.GetAsync().ConfigureAwait(false)).Where(m => IsWithin(m.Path, from)).ToArray();
            if (moving.Length == 0)
            {
                throw new FileNotFoundException($"'{from}' is not a stored file.");
            }

            foreach (var asset in moving)
            {
                var target = to + asset.Path[from.Length..];
                await SaveAssetAsync(database, target, asset.Content, overwrite).ConfigureAwait(false);
                if (!copy)
                {
                    await assets.DeleteAsync(asset).ConfigureAwait(false);
                }
            }

            await ProjectAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }, cancellationToken);
    }
}
