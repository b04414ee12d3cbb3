/*
 * Module packages are stored as configuration files in a database, each tracked by a JSON
 * ModulePackage descriptor under ModulePackages that records the manifest path, the root and a SHA
 * hash for every owned file. Edits gather the package files and check each against its recorded
 * hash. They then rewrite the manifest and root .psm1 text and hand the whole set to
 * PublishModuleCoreAsync. The commit and delete methods run inside one database transaction and
 * refuse to overwrite or remove any file whose current hash differs from the descriptor. A
 * module's Revision is the SHA of its descriptor bytes and acts as an optimistic concurrency token
 * for saves and deletes.
 */
using System.Collections.Concurrent;
using System.Collections;
using System.Linq.Expressions;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Services;
using Exception = System.Exception;
using Library = UniversalAutomation.Common.Library;
using Module = PowerShellUniversal.Module;
using File = System.IO.File;
using PowerShellUniversal.Utilities;
using UniversalAutomation.Common.Interfaces;

namespace PowerShellUniversal.Configuration;

public partial class ConfigurationFileSync : IConfigurationFileSync
{
    /// <summary>
    /// Copies parsed manifest values onto the module. When rootPath ends in .psm1 it must be a key
    /// of package, because the indexer throws otherwise.
    /// </summary>
    private static void ApplyModuleManifestMetadata(Module module, string manifest, string root, string name, string text, Hashtable data, Version version, string? rootPath, IReadOnlyDictionary<string, byte[]> package)
    {
        module.Name = name;
        module.Version = version.ToString();
        module.Path = manifest;
        module.Environment = "Integrated";
        module.ComputerId = null;
        module.ReadOnly = false;
        module.ManifestContent = text;
        module.Content = rootPath?.EndsWith(".psm1", StringComparison.OrdinalIgnoreCase) == true
            ? ConfigurationTextEncoding.Decode(package[rootPath], rootPath).Text
            : null;
        // RequiredModules may be a single string, giving one entry, or a single hashtable, which
        // is wrapped so its entries are not enumerated. An array mixing both is also accepted,
        // with hashtables contributing their ModuleName. Strings are tested first because a string
        // is itself IEnumerable. For example @('A', @{ModuleName='B'}) gives ["A","B"], and blank
        // names are dropped.
        module.Dependencies = data["RequiredModules"] is not IEnumerable required || data["RequiredModules"] is string
            ? data["RequiredModules"] is string dependency ? new List<string> { dependency } : new List<string>()
            : (data["RequiredModules"] is Hashtable singleRequired ? new object[] { singleRequired } : required.Cast<object>()).Select(value => value is Hashtable dependency ? dependency["ModuleName"]?.ToString() : value?.ToString()).Where(value => !string.IsNullOrWhiteSpace(value)).Cast<string>().ToList();
        // Tags come from PrivateData.PSData.Tags. A lone string becomes one tag, an array is
        // stringified item by item, and anything else yields an empty list.
        module.Tags = data["PrivateData"] is Hashtable privateData && privateData["PSData"] is Hashtable metadata
            ? metadata["Tags"] is string tag ? new List<string> { tag } : metadata["Tags"] is IEnumerable tags ? tags.Cast<object>().Select(tagValue => tagValue.ToString() ?? string.Empty).ToList() : new List<string>()
            : new List<string>();
        // A module counts as an extension if it carries the PowerShellUniversal tag in any casing,
        // or if any packaged path falls under its root's .universal folder.
        module.Extension = module.Tags.Any(tag => tag.Equals("PowerShellUniversal", StringComparison.OrdinalIgnoreCase)) || package.Keys.Any(path => IsWithin(path, root + "/.universal"));
        // PSULicensed may be a real boolean true or text that bool.TryParse reads as true, such as
        // 'True'.
        module.Licensed = data["PrivateData"] is Hashtable licenseData && licenseData["PSData"] is Hashtable licenseMetadata && (licenseMetadata["PSULicensed"] is true || bool.TryParse(licenseMetadata["PSULicensed"]?.ToString(), out var licensed) && licensed);
    }

    /// <summary>
    /// The result of GetActiveModules is discarded, so the call matters only for any exception it
    /// raises. The candidate set is every other stored module that has a package revision, plus the
    /// module being saved in its new state.
    /// </summary>
    private async Task ValidateActiveModuleSelectionAsync(IDatabase database, IServiceProvider serviceProvider, Module module, CancellationToken cancellationToken)
    {
        var revisions = await GetModuleRevisionsAsync(cancellationToken).ConfigureAwait(false);
        ModuleConfigService.GetActiveModules((await database.Modules.GetAsync().ConfigureAwait(false)).Where(item => item.Id != module.Id && revisions.ContainsKey(item.Id)).Append(module), agi.GetSettings().Data.Module, serviceProvider.GetRequiredService<ILicenseService>());
    }

    /// <summary>
    /// Everything below runs in a single transaction, and Revision is set only after the new
    /// descriptor is built.
    /// </summary>
    private static async Task<Module> CommitModulePackageAsync(IDatabase database, Module module, string manifest, string root, string name, IReadOnlyDictionary<string, byte[]> package, Dictionary<string, string> hashes, ConfigurationFile? oldFile, ModulePackage? old, CancellationToken cancellationToken)
    {
        await database.ExecuteInTransactionAsync(async transaction =>
        {
            // Id 0 marks a new module. Inserting it first yields the Id that the descriptor path
            // and content need.
            if (module.Id == 0)
                module = await transaction.InsertAsync(module).ConfigureAwait(false);
            else
                await transaction.UpdateAsync(module).ConfigureAwait(false);
            if (old is not null)
            {
                // The second manifest segment is the module name, e.g. Foo in
                // Modules/Foo/1.0/Foo.psd1. If it changes, or the package stops being an
                // extension, a separate removed descriptor of the old state with no files is
                // written under a unique GUID path.
                if (old.Manifest.Split('/')[1] != name || old.Extension && !module.Extension)
                {
                    await transaction.InsertAsync(new ConfigurationFile { Path = $"{ModulePackages}/{module.Id}-{Guid.NewGuid():N}.json", Content = JsonSerializer.SerializeToUtf8Bytes(old with { Files = new(), Removed = true }) }).ConfigureAwait(false);
                }
                // Stale files must be removed before the upsert, and the recorded hashes guard
                // both steps.
                await DeleteObsoleteModuleFilesAsync(transaction, old, hashes).ConfigureAwait(false);
            }
            await UpsertModuleFilesAsync(transaction, package, old, cancellationToken).ConfigureAwait(false);
            // The fresh GUID makes every commit produce different descriptor bytes. Because of it,
            // the revision changes even when no file hash does.
            var descriptor = JsonSerializer.SerializeToUtf8Bytes(new ModulePackage(module.Id, manifest, root, hashes, Guid.NewGuid().ToString("N"), module.Extension, false));
            cancellationToken.ThrowIfCancellationRequested();
            if (oldFile is null)
            {
                await transaction.InsertAsync(new ConfigurationFile { Path = PackagePath(module.Id), Content = descriptor }).ConfigureAwait(false);
            }
            else
            {
                oldFile.Content = descriptor;
                await transaction.UpdateAsync(oldFile).ConfigureAwait(false);
            }
            // This SHA of the stored descriptor is what later saves and deletes must present as
            // module.Revision.
            module.Revision = ConfigurationChangeHash.ComputeSha(descriptor);
        }).ConfigureAwait(false);
        return module;
    }

    /// <summary>
    /// Deletes files that the old package owned but the new hash set no longer lists. Each one must
    /// still exist and still match its recorded hash, otherwise Collision is thrown.
    /// </summary>
    private static async Task DeleteObsoleteModuleFilesAsync(IDatabaseTransaction transaction, ModulePackage old, IReadOnlyDictionary<string, string> hashes)
    {
        foreach (var path in old.Files.Keys.Where(file => !hashes.ContainsKey(file)))
        {
            var file = transaction.FirstOrDefault<ConfigurationFile>(file => file.Path == path);
            if (file is null || ConfigurationChangeHash.ComputeSha(file.Content) != old.Files[path])
                throw ModuleError("Collision");
            await transaction.DeleteAsync(file).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes every package file, looking up existing rows by case-insensitive path.
    /// </summary>
    private static async Task UpsertModuleFilesAsync(IDatabaseTransaction transaction, IReadOnlyDictionary<string, byte[]> package, ModulePackage? old, CancellationToken cancellationToken)
    {
        foreach (var (path, content) in package)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var key = path.ToLowerInvariant();
            var file = transaction.FirstOrDefault<ConfigurationFile>(file => file.Path.ToLower() == key);
            if (file is null)
            {
                await transaction.InsertAsync(new ConfigurationFile { Path = path, Content = content }).ConfigureAwait(false);
            }
            else
            {
                // An existing file may be overwritten only if the old descriptor lists it under
                // its stored path and its current content still hashes to the recorded value. A
                // file owned by something else, or edited since, raises Collision.
                if (old is null || !old.Files.TryGetValue(file.Path, out var hash) || ConfigurationChangeHash.ComputeSha(file.Content) != hash)
                    throw ModuleError("Collision");
                file.Content = content;
                await transaction.UpdateAsync(file).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Turns a manifest reference into a package path. Rooted paths and any .. segment are
    /// rejected. Backslashes become slashes, and empty or . segments are dropped, so root
    /// Modules/Foo/1.0 with .\lib\Foo.psm1 becomes Modules/Foo/1.0/lib/Foo.psm1 before
    /// GetRelativePath.
    /// </summary>
    private string GetModuleReferencePath(string root, string reference)
    {
        if (Path.IsPathRooted(reference))
            throw ModuleError("Manifest");
        var parts = reference.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(part => part == ".."))
            throw ModuleError("Manifest");
        return GetRelativePath(root + "/" + string.Join('/', parts.Where(part => part != ".")));
    }

    private static string? GetManifestKey(ExpressionAst key)
    {
        // An InvalidOperationException while evaluating the key becomes the Manifest module error,
        // and a key that evaluates to null yields null.
        try { return key.SafeGetValue()?.ToString(); }
        catch (InvalidOperationException) { throw ModuleError("Manifest"); }
    }

    private static Hashtable ReadModuleManifestData(string text, params string[] fields)
    {
        // Read failures of type InvalidOperationException are reported as the Manifest module
        // error.
        try { return ModuleManifestReader.ReadStaticDataFromText(text, fields); }
        catch (InvalidOperationException) { throw ModuleError("Manifest"); }
    }

    /// <summary>
    /// Returns every path a RootModule value can take. The value must be a single string literal or
    /// an if statement whose branches each hold exactly one statement of the same form, checked
    /// recursively. For example if ($x) {'a.psm1'} else {'b.psm1'} yields both paths, and anything
    /// else throws Manifest.
    /// </summary>
    private static IEnumerable<string> RootModulePaths(StatementAst value)
    {
        if (value is PipelineAst { PipelineElements: [CommandExpressionAst { Expression: StringConstantExpressionAst path }] })
            return [path.Value];
        if (value is not IfStatementAst condition)
            throw ModuleError("Manifest");
        var branches = condition.Clauses.Select(clause => clause.Item2).ToList();
        if (condition.ElseClause is not null)
            branches.Add(condition.ElseClause);
        if (branches.Any(block => block.Statements.Count != 1))
            throw ModuleError("Manifest");
        return branches.SelectMany(block => RootModulePaths(block.Statements[0])).ToArray();
    }

    public async Task<Module> SaveModuleAsync(Module module, CancellationToken cancellationToken = default)
    {
        return await ExecuteWriteAsync(async () =>
        {
            using var scope = agh.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            // A nonzero Id with no descriptor means the module is not package-managed, so it is
            // refused as External.
            var oldFile = module.Id == 0 ? null : await GetPackageAsync(database, module.Id).ConfigureAwait(false);
            if (module.Id != 0 && oldFile is null)
                throw ModuleError("External");
            var (package, root, manifest) = await PrepareModuleEditAsync(database, module, oldFile).ConfigureAwait(false);
            var manifestContent = BuildEditedModuleManifest(module, manifest, package, oldFile is not null);
            ApplyModuleTextEdits(module, package, root, manifest, manifestContent);
            module.Path = manifest;
            // The caller's Revision is passed through as the expected revision for the publish.
            return await PublishModuleCoreAsync(module, package, module.Revision, false, cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the starting file set and the target root and manifest paths. Existing packages are
    /// loaded and rebased, while new ones start empty.
    /// </summary>
    private static async Task<(Dictionary<string, byte[]> Package, string Root, string Manifest)> PrepareModuleEditAsync(IDatabase database, Module module, ConfigurationFile? oldFile)
    {
        var package = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        string root;
        string manifest;
        if (oldFile is not null)
        {
            var old = ReadPackage(oldFile);
            // The client's Revision must equal the SHA of the current descriptor. Otherwise
            // another write happened in between and a conflict is raised.
            if (module.Revision != ConfigurationChangeHash.ComputeSha(oldFile.Content))
                throw new ConfigurationModuleConflictException(ConfigurationTextEncoding.ModuleError("Conflict"));
            // Renaming is refused because the name segment of the stored manifest must match.
            if (module.Name != old.Manifest.Split('/')[1])
                throw ModuleError("Rename");
            // A four-segment manifest (Modules/Name/Version/Name.psd1) uses the versioned layout,
            // so the root follows the new version. For example Modules/Foo/1.0 becomes
            // Modules/Foo/2.0, and any other layout keeps its old root.
            root = old.Manifest.Split('/').Length == 4 ? $"Modules/{module.Name}/{module.Version}" : old.Root;
            manifest = $"{root}/{module.Name}.psd1";
            foreach (var path in old.Files.Keys)
            {
                // Every recorded file must still exist with its recorded hash. Its path is rebased
                // by swapping the old root prefix, e.g. Modules/Foo/1.0/Foo.psm1 to
                // Modules/Foo/2.0/Foo.psm1.
                var file = await database.GetTable<ConfigurationFile>().FirstOrDefaultAsync(file => file.Path == path).ConfigureAwait(false) ?? throw ModuleError("Manifest");
                if (ConfigurationChangeHash.ComputeSha(file.Content) != old.Files[path])
                    throw ModuleError("Manifest");
                package.Add(root + path[old.Root.Length..], file.Content);
            }
        }
        else
        {
            // A name submitted with a script extension is trimmed, so Foo.psm1 becomes Foo.
            if (module.Name?.EndsWith(".psm1", StringComparison.OrdinalIgnoreCase) == true || module.Name?.EndsWith(".psd1", StringComparison.OrdinalIgnoreCase) == true)
                module.Name = Path.GetFileNameWithoutExtension(module.Name);
            // New modules need a non-blank name and a version that Version.TryParse accepts,
            // because both form the root path.
            if (string.IsNullOrWhiteSpace(module.Name) || !Version.TryParse(module.Version, out _))
                throw ModuleError("Layout");
            root = $"Modules/{module.Name}/{module.Version}";
            manifest = $"{root}/{module.Name}.psd1";
        }
        return (package, root, manifest);
    }

    private static string BuildEditedModuleManifest(Module module, string manifest, IReadOnlyDictionary<string, byte[]> package, bool existingPackage)
    {
        // Without submitted manifest text, a minimal manifest is generated that points at
        // Name.psm1 and is tagged PowerShellUniversal.
        var manifestContent = module.ManifestContent ?? $"@{{ RootModule = '{module.Name}.psm1'; ModuleVersion = '{module.Version}'; PrivateData = @{{ PSData = @{{ Tags = @('PowerShellUniversal') }} }} }}";
        // Only when the submitted manifest equals the stored one is ModuleVersion rewritten to
        // follow module.Version. Edited manifest text is kept exactly as sent.
        if (existingPackage && module.ManifestContent != null && manifestContent == ConfigurationTextEncoding.Decode(package[manifest], manifest).Text)
        {
            var parsedManifest = Parser.ParseInput(manifestContent, out _, out var manifestErrors);
            var manifestData = parsedManifest.Find(node => node is HashtableAst, false) as HashtableAst;
            var value = manifestData?.KeyValuePairs.FirstOrDefault(pair => GetManifestKey(pair.Item1)?.Equals("ModuleVersion", StringComparison.OrdinalIgnoreCase) ?? false)?.Item2;
            if (manifestErrors.Length != 0 || value is null)
                throw ModuleError("Manifest");
            // The splice replaces just the value's source extent, so '1.0' becomes '2.0' and all
            // other text, comments and layout stay unchanged.
            manifestContent = $"{manifestContent[..value.Extent.StartOffset]}'{module.Version}'{manifestContent[value.Extent.EndOffset..]}";
        }
        return manifestContent;
    }

    private void ApplyModuleTextEdits(Module module, Dictionary<string, byte[]> package, string root, string manifest, string manifestContent)
    {
        // Only a string RootModule is considered, and only one ending in .psm1 receives
        // module.Content.
        var rootModule = ReadModuleManifestData(manifestContent, "RootModule")?["RootModule"] as string;
        if (rootModule?.EndsWith(".psm1", StringComparison.OrdinalIgnoreCase) == true)
        {
            // A null Content writes an empty root script. Content given without a .psm1 root is
            // rejected as RootSource.
            var rootPath = GetModuleReferencePath(root, rootModule);
            package[rootPath] = EncodeModuleEdit(rootPath, module.Content ?? string.Empty, package.GetValueOrDefault(rootPath));
        }
        else if (module.Content != null)
            throw ModuleError("RootSource");
        package[manifest] = EncodeModuleEdit(manifest, manifestContent, package.GetValueOrDefault(manifest));
    }

    /// <summary>
    /// New files are encoded as UTF-8 with a BOM, with the encoder set to throw on invalid data.
    /// Existing files keep the encoding and BOM choice detected from their previous bytes.
    /// </summary>
    private static byte[] EncodeModuleEdit(string path, string text, byte[]? previous)
    {
        var (encoding, preserveBom) = previous == null ? (new UTF8Encoding(true, true), true) : GetAssetEncoding(previous, path);
        // If the previous file had no BOM, text starting with U+FEFF cannot be told apart from an
        // added BOM, so it is refused.
        if (!preserveBom && text.StartsWith('\uFEFF'))
            throw ConfigurationTextEncoding.Error("AmbiguousBom", path, encoding.WebName);
        return ConfigurationTextEncoding.Encode(text, path, encoding, preserveBom);
    }

    /// <summary>
    /// Scans every descriptor under ModulePackages for one that lists the path. Removed descriptors
    /// have empty file maps, so they never match.
    /// </summary>
    private async Task<bool> IsModuleFileAsync(string path)
    {
        using var scope = agh.CreateScope();
        foreach (var descriptor in (await scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<ConfigurationFile>().WhereAsync(file => file.Path.StartsWith(ModulePackages + "/")).ConfigureAwait(false)).ToArray())
        {
            if (ReadPackage(descriptor).Files.ContainsKey(path))
                return true;
        }
        return false;
    }

    private async Task SaveModuleFileAsync(string path, byte[] content, CancellationToken cancellationToken)
    {
        using var scope = agh.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        // Exactly one descriptor must own the path: none throws External, and more than one makes
        // SingleOrDefault throw.
        var descriptor = (await database.GetTable<ConfigurationFile>().WhereAsync(file => file.Path.StartsWith(ModulePackages + "/")).ConfigureAwait(false)).ToArray().SingleOrDefault(file => ReadPackage(file).Files.ContainsKey(path)) ?? throw ModuleError("External");
        var old = ReadPackage(descriptor);
        var module = await database.Modules.GetAsync(old.ModuleId).ConfigureAwait(false) ?? throw ModuleError("Manifest");
        var package = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // The full package is reloaded and hash-checked, so the publish sees every file and not
        // just the edited one.
        foreach (var file in old.Files)
        {
            var asset = await database.GetTable<ConfigurationFile>().FirstOrDefaultAsync(asset => asset.Path == file.Key).ConfigureAwait(false) ?? throw ModuleError("Manifest");
            if (ConfigurationChangeHash.ComputeSha(asset.Content) != file.Value)
                throw ModuleError("Manifest");
            package.Add(file.Key, asset.Content);
        }
        // The path is matched case-insensitively against recorded keys, so the replacement reuses
        // the stored casing.
        var matchedKey = old.Files.Keys.Single(file => file.Equals(path, StringComparison.OrdinalIgnoreCase));
        package[matchedKey] = content;
        // The current descriptor's SHA serves as the expected revision, so the publish can detect
        // any write that lands after this read.
        await PublishModuleCoreAsync(module, package, ConfigurationChangeHash.ComputeSha(descriptor.Content), false, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteModuleAsync(Module module, CancellationToken cancellationToken = default)
    {
        await ExecuteWriteAsync(async () =>
        {
            using var scope = agh.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var descriptor = await GetPackageAsync(database, module.Id).ConfigureAwait(false) ?? throw ModuleError("External");
            // Deletion uses the same optimistic check as saving: a stale Revision raises a
            // conflict.
            if (module.Revision != ConfigurationChangeHash.ComputeSha(descriptor.Content))
                throw new ConfigurationModuleConflictException(ConfigurationTextEncoding.ModuleError("Conflict"));
            var package = ReadPackage(descriptor);
            await CommitModuleDeletionAsync(database, module, descriptor, package, cancellationToken).ConfigureAwait(false);
            // Synchronization runs only after the deletion transaction has finished.
            await SynchronizeAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each owned file must exist (Manifest) and match its recorded hash (Collision) before it is
    /// deleted. The descriptor is kept but rewritten as removed with no files, and then the module
    /// row is deleted.
    /// </summary>
    private static Task CommitModuleDeletionAsync(IDatabase database, Module module, ConfigurationFile descriptor, ModulePackage package, CancellationToken cancellationToken)
    {
        return database.ExecuteInTransactionAsync(async transaction =>
        {
            foreach (var path in package.Files.Keys)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var file = transaction.FirstOrDefault<ConfigurationFile>(file => file.Path == path) ?? throw ModuleError("Manifest");
                if (ConfigurationChangeHash.ComputeSha(file.Content) != package.Files[path])
                    throw ModuleError("Collision");
                await transaction.DeleteAsync(file).ConfigureAwait(false);
            }
            cancellationToken.ThrowIfCancellationRequested();
            descriptor.Content = JsonSerializer.SerializeToUtf8Bytes(package with { Files = new(), Removed = true });
            await transaction.UpdateAsync(descriptor).ConfigureAwait(false);
            await transaction.DeleteAsync(module).ConfigureAwait(false);
        });
    }
}
