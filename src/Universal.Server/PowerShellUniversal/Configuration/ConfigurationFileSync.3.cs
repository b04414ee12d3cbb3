/*
 * Stores each PowerShell module as ordinary configuration files plus a JSON ModulePackage
 * descriptor that maps every file path to a content hash. Edits, single-file saves and deletes
 * reload the files the descriptor lists and check each hash, so a change made outside the
 * descriptor surfaces as a Manifest or Collision error rather than being overwritten. The module's
 * Revision is the SHA of the descriptor bytes and serves as a concurrency token: SaveModuleAsync
 * and DeleteModuleAsync reject a caller whose Revision no longer matches the stored descriptor.
 * Writes to files, descriptor and module row happen inside one database transaction.
 */
using System.Collections;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Text;
using System.Text.Json;
using PowerShellUniversal.Services;
using PowerShellUniversal.Utilities;
using Nito.AsyncEx;
using UniversalAutomation.Common.Interfaces;

namespace PowerShellUniversal.Configuration;

public partial class ConfigurationFileSync : IConfigurationFileSync
{
    /// <summary>
    /// Copies manifest-derived values onto the module. Content is filled only when rootPath ends in
    /// .psm1, and it is decoded from that entry's bytes in the package; any other root leaves
    /// Content null.
    /// </summary>
    private static void ApplyModuleManifestMetadata(Module module, System.String manifest, System.String root, System.String name, System.String text, System.Collections.Hashtable data, System.Version version, System.String rootPath, System.Collections.Generic.IReadOnlyDictionary<System.String, System.Byte[]> package)
    {
        module.Name = name;
        module.Version = version.ToString();
        module.Path = manifest;
        module.Environment = "Integrated";
        module.ComputerId = default(long?);
        module.ReadOnly = false;
        module.ManifestContent = text;
        module.Content = rootPath?.EndsWith(".psm1", System.StringComparison.OrdinalIgnoreCase) == true ? ConfigurationTextEncoding.Decode(package[rootPath], rootPath).Item1 : null;
        List<string> dependencies;
        // A string is itself IEnumerable (of char), so it is excluded here and treated as a single
        // dependency. A missing or non-enumerable value gives an empty list.
        if (data["RequiredModules"] is not IEnumerable requiredModules || data["RequiredModules"] is string)
        {
            dependencies = data["RequiredModules"] is string requiredModule ? [requiredModule] : [];
        }
        else
        {
            // Hashtable entries contribute their ModuleName and plain entries their string form;
            // blank results are dropped. Example: @('A', @{ ModuleName = 'B'; ModuleVersion =
            // '1.0' }) gives [A, B].
            dependencies = requiredModules.Cast<object>()
                .Select((value) => value is Hashtable hashtable ? hashtable["ModuleName"]?.ToString() : value?.ToString())
                .Where((value) => !string.IsNullOrWhiteSpace(value))
                .Cast<string>()
                .ToList();
        }

        module.Dependencies = dependencies;
        var tags = new List<string>();
        // Tags come only from PrivateData.PSData.Tags, either as one string or as a collection;
        // anything else leaves the list empty.
        if (data["PrivateData"] is Hashtable privateData && privateData["PSData"] is Hashtable psData)
        {
            if (psData["Tags"] is string tag)
            {
                tags = [tag];
            }
            else if (psData["Tags"] is IEnumerable tagValues)
            {
                tags = tagValues.Cast<object>().Select((tagValue) => tagValue.ToString() ?? string.Empty).ToList();
            }
        }

        module.Tags = tags;
        // A module is an extension if it carries the PowerShellUniversal tag (any casing) or if
        // any package path is within root + "/.universal" according to IsWithin.
        module.Extension = module.Tags.Any((tag) => tag.Equals("PowerShellUniversal", StringComparison.OrdinalIgnoreCase)) || package.Keys.Any((path) => IsWithin(path, root + "/.universal"));
        // PSULicensed counts as true either as a boolean true or as text that bool.TryParse reads
        // as true, such as 'True'.
        module.Licensed = data["PrivateData"] is Hashtable licenseData && licenseData["PSData"] is Hashtable licensePsData && (licensePsData["PSULicensed"] is true || (bool.TryParse(licensePsData["PSULicensed"]?.ToString(), out var licensed) && licensed));
    }

    /// <summary>
    /// The candidate set is every stored module with an entry in the revision map, minus the stored
    /// copy of this module, plus the module being saved. The return value of GetActiveModules is
    /// discarded, so only an exception from it affects the caller.
    /// </summary>
    private async Task ValidateActiveModuleSelectionAsync(IDatabase database, System.IServiceProvider serviceProvider, Module module, System.Threading.CancellationToken cancellationToken)
    {
        var revisions = await GetModuleRevisionsAsync(cancellationToken).ConfigureAwait(false);
        ModuleConfigService.GetActiveModules((await database.Modules.GetAsync().ConfigureAwait(false)).Where((item) => item.Id != module.Id && revisions.ContainsKey(item.Id)).Append(module), this._configurationService.GetSettings().Data.Module, Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<UniversalAutomation.Common.Interfaces.ILicenseService>(serviceProvider));
    }

    /// <summary>
    /// Runs the whole commit in one transaction. It writes the module row, removes files the new
    /// package no longer lists, upserts the package files, then writes the descriptor. It returns
    /// the module with its new Id and Revision.
    /// </summary>
    private static async Task<Module> CommitModulePackageAsync(IDatabase database, Module module, string manifest, string root, string name, IReadOnlyDictionary<string, byte[]> package, Dictionary<string, string> hashes, ConfigurationFile oldFile, ModulePackage? old, CancellationToken cancellationToken)
    {
        await database.ExecuteInTransactionAsync(async (IDatabaseTransaction transaction) =>
        {
            // Id 0 marks a new module. The inserted row replaces the local so that later steps use
            // the assigned Id in the descriptor and its path.
            if (module.Id == 0)
            {
                Module value = await transaction.InsertAsync<Module>(module).ConfigureAwait(false);
                module = value;
            }
            else
            {
                await transaction.UpdateAsync(module).ConfigureAwait(continueOnCapturedContext: false);
            }

            if (old != null)
            {
                // Segment 1 of the old manifest path is the module name. If that name changed, or
                // the module stopped being an extension, a separate descriptor is written under a
                // fresh GUID path with Removed set and no files. It records the old package as
                // removed.
                if (old.Manifest.Split('/')[1] != name || (old.Extension && !module.Extension))
                {
                    await transaction.InsertAsync(new ConfigurationFile
                    {
                        Path = ".universal/.database-modules/" + $"{module.Id}-{Guid.NewGuid():N}.json",
                        Content = JsonSerializer.SerializeToUtf8Bytes(old with
                        {
                            Files = new Dictionary<string, string>(),
                            Removed = true
                        })
                    }).ConfigureAwait(continueOnCapturedContext: false);
                }

                // Only files listed in the old descriptor are deleted, and each must still hash to
                // its recorded value.
                await DeleteObsoleteModuleFilesAsync(transaction, old, hashes).ConfigureAwait(continueOnCapturedContext: false);
            }

            await UpsertModuleFilesAsync(transaction, package, old, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // The descriptor embeds a fresh GUID, so its bytes, and therefore the Revision
            // computed below, change on every commit even when no file content changed.
            byte[] descriptor = JsonSerializer.SerializeToUtf8Bytes(new ModulePackage(module.Id, manifest, root, hashes, Guid.NewGuid().ToString("N"), module.Extension, false));
            cancellationToken.ThrowIfCancellationRequested();
            if (oldFile == null)
            {
                await transaction.InsertAsync(new ConfigurationFile
                {
                    Path = PackagePath(module.Id),
                    Content = descriptor
                }).ConfigureAwait(continueOnCapturedContext: false);
            }
            else
            {
                oldFile.Content = descriptor;
                await transaction.UpdateAsync(oldFile).ConfigureAwait(continueOnCapturedContext: false);
            }

            // This SHA is what PrepareModuleEditAsync and DeleteModuleAsync later compare against
            // the stored descriptor content, which was just set to these same bytes.
            module.Revision = ConfigurationChangeHash.ComputeSha(descriptor);
        }).ConfigureAwait(continueOnCapturedContext: false);
        return module;
    }

    /// <summary>
    /// Deletes every path in the old descriptor that is absent from the new hashes. Example: old
    /// files {a, b} and new hashes {a} delete b, but only if b still exists and still has its
    /// recorded hash; otherwise it throws Collision.
    /// </summary>
    private static async Task DeleteObsoleteModuleFilesAsync(IDatabaseTransaction transaction, ModulePackage old, IReadOnlyDictionary<string, string> hashes)
    {
        foreach (var path in old.Files.Keys.Where((path2) => !hashes.ContainsKey(path2)))
        {
            var file = transaction.FirstOrDefault<ConfigurationFile>(file => file.Path == path);
            if (file == null || ConfigurationChangeHash.ComputeSha(file.Content) != old.Files[path])
            {
                throw ModuleError("Collision");
            }

            await transaction.DeleteAsync(file).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    /// <summary>
    /// Looks up each package entry case-insensitively. A missing file is inserted using the package
    /// key's casing.
    /// </summary>
    private static async Task UpsertModuleFilesAsync(IDatabaseTransaction transaction, IReadOnlyDictionary<string, byte[]> package, ModulePackage? old, CancellationToken cancellationToken)
    {
        foreach (var item in package)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string key = item.Key.ToLowerInvariant();
            var file = transaction.FirstOrDefault<ConfigurationFile>(file => file.Path.ToLower() == key);
            if (file == null)
            {
                await transaction.InsertAsync(new ConfigurationFile
                {
                    Path = item.Key,
                    Content = item.Value
                }).ConfigureAwait(continueOnCapturedContext: false);
            }
            else
            {
                // An existing file may be overwritten only if the old descriptor lists it under
                // its stored path and its content still matches the recorded hash. A file owned by
                // nothing, or changed since, throws Collision.
                if (old == null || !old.Files.TryGetValue(file.Path, out var value) || ConfigurationChangeHash.ComputeSha(file.Content) != value)
                {
                    throw ModuleError("Collision");
                }

                file.Content = item.Value;
                await transaction.UpdateAsync(file).ConfigureAwait(continueOnCapturedContext: false);
            }
        }
    }

    /// <summary>
    /// Resolves a manifest reference such as RootModule against the module root. Rooted paths and
    /// any '..' segment are rejected. Backslashes become slashes, and empty and '.' segments are
    /// dropped before GetRelativePath. Example: root Modules/Foo/1.0 with .\sub\Foo.psm1 becomes
    /// Modules/Foo/1.0/sub/Foo.psm1.
    /// </summary>
    private string GetModuleReferencePath(string root, string reference)
    {
        if (Path.IsPathRooted(reference))
        {
            throw ModuleError("Manifest");
        }

        var list = reference.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (list.Any((string part) => part == ".."))
        {
            throw ModuleError("Manifest");
        }

        return GetRelativePath(root + "/" + string.Join('/', list.Where((string part) => part != ".")));
    }

    /// <summary>
    /// SafeGetValue throws InvalidOperationException for keys that are not constant expressions;
    /// that is reported as a Manifest error.
    /// </summary>
    private static string? GetManifestKey(ExpressionAst key)
    {
        try
        {
            return key.SafeGetValue()?.ToString();
        }
        catch (InvalidOperationException)
        {
            throw ModuleError("Manifest");
        }
    }

    /// <summary>
    /// Parse failures from the static manifest reader are reported uniformly as Manifest errors.
    /// </summary>
    private static Hashtable ReadModuleManifestData(string text, params string[] fields)
    {
        try
        {
            return ModuleManifestReader.ReadStaticDataFromText(text, fields);
        }
        catch (InvalidOperationException)
        {
            throw ModuleError("Manifest");
        }
    }

    /// <summary>
    /// Returns every path a RootModule value could take. It accepts a single string constant, or an
    /// if/elseif/else whose branches each hold exactly one statement that is itself accepted, and
    /// it recurses into those branches. Example: if ($x) { 'A.psm1' } else { 'B.psm1' } gives
    /// [A.psm1, B.psm1]. Variables, expressions, or empty or multi-statement branches throw
    /// Manifest.
    /// </summary>
    private static IEnumerable<string> RootModulePaths(StatementAst value)
    {
        if (value is PipelineAst { PipelineElements: [CommandExpressionAst { Expression: StringConstantExpressionAst stringConstantExpressionAst }] })
        {
            return [stringConstantExpressionAst.Value];
        }

        if (!(value is IfStatementAst ifStatementAst))
        {
            throw ModuleError("Manifest");
        }

        var list = ifStatementAst.Clauses.Select((Tuple<PipelineBaseAst, StatementBlockAst> clause) => clause.Item2).ToList();
        if (ifStatementAst.ElseClause != null)
        {
            list.Add(ifStatementAst.ElseClause);
        }

        if (list.Any((StatementBlockAst block) => block.Statements.Count != 1))
        {
            throw ModuleError("Manifest");
        }

        return list.SelectMany((StatementBlockAst block) => RootModulePaths(block.Statements[0])).ToArray();
    }
    /// <summary>
    /// Saves a module edit as a full package. A nonzero Id with no stored descriptor means the
    /// module is not held as a package here, and it throws External. The caller's Revision is
    /// passed as the expected revision to PublishModuleCoreAsync.
    /// </summary>
    public async Task<Module> SaveModuleAsync(Module module, CancellationToken cancellationToken = default)
    {
        return await ExecuteWriteAsync(async () =>
        {
            using var scope = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.CreateScope(this._services);
            var database = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<IDatabase>(scope.ServiceProvider);
            var oldFile = module.Id == 0L ? null : await GetPackageAsync(database, module.Id).ConfigureAwait(false);
            if (module.Id != 0L && oldFile == null)
            {
                throw ModuleError("External");
            }

            var tuple = await PrepareModuleEditAsync(database, module, oldFile).ConfigureAwait(false);
            var package = tuple.package;
            string root = tuple.root;
            string manifest = tuple.manifest;
            string manifestContent = BuildEditedModuleManifest(module, manifest, package, oldFile != null);
            ApplyModuleTextEdits(module, package, root, manifest, manifestContent);
            module.Path = manifest;
            return await PublishModuleCoreAsync(module, package, module.Revision, removeMissing: false, cancellationToken, force: true).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Gathers the current package files and chooses the root and manifest paths. An existing
    /// package must match the caller's Revision (else Conflict) and keep its name (else Rename).
    /// </summary>
    private static async Task<(Dictionary<string, byte[]> package, string root, string manifest)> PrepareModuleEditAsync(IDatabase database, Module module, ConfigurationFile? oldFile)
    {
        var package = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        string text;
        string text2;
        if (oldFile != null)
        {
            var package2 = ReadPackage(oldFile);
            if (module.Revision != ConfigurationChangeHash.ComputeSha(oldFile.Content))
            {
                throw new ConfigurationModuleConflictException(ConfigurationTextEncoding.ModuleError("Conflict"));
            }

            if (module.Name != package2.Manifest.Split('/')[1])
            {
                throw ModuleError("Rename");
            }

            // A four-segment manifest path (Modules/Name/Version/Name.psd1) is rebuilt from the
            // new version. The package therefore moves when the version changes; other layouts
            // keep their old root.
            text = ((package2.Manifest.Split('/').Length == 4) ? ("Modules/" + module.Name + "/" + module.Version) : package2.Root);
            text2 = text + "/" + module.Name + ".psd1";
            // Each listed file is reloaded and hash-checked, then re-keyed by swapping the old
            // root prefix for the new one. Example: Modules/Foo/1.0/Foo.psm1 with version 1.1
            // becomes Modules/Foo/1.1/Foo.psm1.
            foreach (string path in package2.Files.Keys)
            {
                ConfigurationFile configurationFile = await database.GetTable<ConfigurationFile>().FirstOrDefaultAsync((@file) => @file.Path == path).ConfigureAwait(continueOnCapturedContext: false) ?? throw ModuleError("Manifest");
                if (ConfigurationChangeHash.ComputeSha(configurationFile.Content) != package2.Files[path])
                {
                    throw ModuleError("Manifest");
                }

                package.Add(text + path.Substring(package2.Root.Length), configurationFile.Content);
            }
        }
        else
        {
            // For a new module, a name given as a file such as Foo.psm1 or Foo.psd1 is reduced to
            // Foo before the layout is checked.
            if (module.Name?.EndsWith(".psm1", StringComparison.OrdinalIgnoreCase) == true || module.Name?.EndsWith(".psd1", StringComparison.OrdinalIgnoreCase) == true)
            {
                module.Name = Path.GetFileNameWithoutExtension(module.Name);
            }

            if (string.IsNullOrWhiteSpace(module.Name) || !Version.TryParse(module.Version, out _))
            {
                throw ModuleError("Layout");
            }

            text = "Modules/" + module.Name + "/" + module.Version;
            text2 = text + "/" + module.Name + ".psd1";
        }

        return (package: package, root: text, manifest: text2);
    }

    /// <summary>
    /// Chooses the manifest text to store. With no manifest given, it generates a minimal one with
    /// RootModule Name.psm1 and the PowerShellUniversal tag, which makes the module an extension. A
    /// caller-edited manifest is used as written.
    /// </summary>
    private static string BuildEditedModuleManifest(Module module, string manifest, IReadOnlyDictionary<string, byte[]> package, bool existingPackage)
    {
        string text = module.ManifestContent;
        if (text == null)
        {
            text = $"@{{ RootModule = '{module.Name}.psm1'; ModuleVersion = '{module.Version}'; PrivateData = @{{ PSData = @{{ Tags = @('PowerShellUniversal') }} }} }}";
        }
        else if (existingPackage && text == ConfigurationTextEncoding.Decode(package[manifest], manifest).Item1)
        {
            ParseError[] value;
            var hashtableAst = Parser.ParseInput(text, out var _, out value).Find((Ast node) => node is HashtableAst, false) as HashtableAst;
            StatementAst? value2 = hashtableAst?.KeyValuePairs.FirstOrDefault((Tuple<ExpressionAst, StatementAst> pair) => GetManifestKey(pair.Item1)?.Equals("ModuleVersion", StringComparison.OrdinalIgnoreCase) == true)?.Item2;
            if (value.Length != 0 || value2 == null)
            {
                throw ModuleError("Manifest");
            }

            // Splices the new quoted version over the value's exact text span, leaving all other
            // formatting intact. Example: ModuleVersion = '1.0' with version 1.1 becomes
            // ModuleVersion = '1.1'.
            text = text.Substring(0, value2.Extent.StartOffset) + "'" + module.Version + "'" + text.Substring(value2.Extent.EndOffset);
        }

        return text;
    }

    /// <summary>
    /// Writes the root module source and then the manifest into the package. Content goes to the
    /// resolved RootModule path only when RootModule is a .psm1 string, with null Content written
    /// as empty text. Content without such a root throws RootSource.
    /// </summary>
    private void ApplyModuleTextEdits(Module module, Dictionary<string, byte[]> package, string root, string manifest, string manifestContent)
    {
        if (ReadModuleManifestData(manifestContent, "RootModule")?["RootModule"] is string text && text.EndsWith(".psm1", StringComparison.OrdinalIgnoreCase))
        {
            string moduleReferencePath = GetModuleReferencePath(root, text);
            package[moduleReferencePath] = EncodeModuleEdit(moduleReferencePath, module.Content ?? string.Empty, package.GetValueOrDefault(moduleReferencePath));
        }
        else if (module.Content != null)
        {
            throw ModuleError("RootSource");
        }

        package[manifest] = EncodeModuleEdit(manifest, manifestContent, package.GetValueOrDefault(manifest));
    }

    /// <summary>
    /// New files are written as UTF-8 with a BOM. Existing files keep the encoding and preamble
    /// choice that GetAssetEncoding reads from their previous bytes.
    /// </summary>
    private static byte[] EncodeModuleEdit(string path, string text, byte[]? previous)
    {
        (Encoding Encoding, bool Preamble) assetEncoding = ((previous == null) ? (Encoding: new UTF8Encoding(encoderShouldEmitUTF8Identifier: true, throwOnInvalidBytes: true), Preamble: true) : GetAssetEncoding(previous, path));
        (Encoding Encoding, bool Preamble) tuple = assetEncoding;
        // Without a preamble, text starting with U+FEFF would encode to bytes that read back as a
        // BOM, so it is refused as ambiguous.
        if (!tuple.Preamble && text.StartsWith('\uFEFF'))
        {
            throw ConfigurationTextEncoding.Error("AmbiguousBom", path, tuple.Encoding.WebName);
        }

        return ConfigurationTextEncoding.Encode(text, path, tuple.Encoding, tuple.Preamble);
    }

    /// <summary>
    /// Reports whether any module descriptor lists the path. Descriptors marked Removed carry no
    /// files, so they never match.
    /// </summary>
    private async Task<bool> IsModuleFileAsync(string path)
    {
        using var scope = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.CreateScope(this._services);
        foreach (var item in (await Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<IDatabase>(scope.ServiceProvider).GetTable<ConfigurationFile>().WhereAsync((@file) => @file.Path.StartsWith(".universal/.database-modules/")).ConfigureAwait(continueOnCapturedContext: false)).ToArray())
        {
            if (ReadPackage(item).Files.ContainsKey(path))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Replaces one file of a module package and republishes the whole package. It uses the owning
    /// descriptor's current SHA as the expected revision. SingleOrDefault throws if more than one
    /// descriptor lists the path; none throws External.
    /// </summary>
    private async Task SaveModuleFileAsync(string path, byte[] content, CancellationToken cancellationToken)
    {
        using var scope = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.CreateScope(this._services);
        var database = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<IDatabase>(scope.ServiceProvider);
        var descriptor = (await database.GetTable<ConfigurationFile>().WhereAsync((@file) => @file.Path.StartsWith(".universal/.database-modules/")).ConfigureAwait(continueOnCapturedContext: false)).ToArray().SingleOrDefault((@file) => ReadPackage(@file).Files.ContainsKey(path)) ?? throw ModuleError("External");
        var package = ReadPackage(descriptor);
        var module = await database.Modules.GetAsync(package.ModuleId).ConfigureAwait(continueOnCapturedContext: false) ?? throw ModuleError("Manifest");
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in package.Files)
        {
            // Every listed file must still exist and match its recorded hash, so that the
            // republished package is consistent.
            var file = await database.GetTable<ConfigurationFile>().FirstOrDefaultAsync((asset) => asset.Path == entry.Key).ConfigureAwait(continueOnCapturedContext: false) ?? throw ModuleError("Manifest");
            if (ConfigurationChangeHash.ComputeSha(file.Content) != entry.Value)
            {
                throw ModuleError("Manifest");
            }

            files.Add(entry.Key, file.Content);
        }
        // Recovers the stored casing of the path. Single throws if two listed paths differ only by
        // case.
        string text = package.Files.Keys.Single((@file) => @file.Equals(path, StringComparison.OrdinalIgnoreCase));

        files[text] = content;
        await PublishModuleCoreAsync(module, files, ConfigurationChangeHash.ComputeSha(descriptor.Content), removeMissing: false, cancellationToken, force: true).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Deletes a module package after checking that it exists (External) and that the caller's
    /// Revision is current (Conflict). It then runs SynchronizeAsync inside the same write
    /// operation.
    /// </summary>
    public async Task DeleteModuleAsync(Module module, CancellationToken cancellationToken = default)
    {
        await ExecuteWriteAsync(async () =>
        {
            using var scope = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.CreateScope(this._services);
            var database = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<IDatabase>(scope.ServiceProvider);
            var descriptor = await GetPackageAsync(database, module.Id).ConfigureAwait(continueOnCapturedContext: false) ?? throw ModuleError("External");
            if (module.Revision != ConfigurationChangeHash.ComputeSha(descriptor.Content))
            {
                throw new ConfigurationModuleConflictException(ConfigurationTextEncoding.ModuleError("Conflict"));
            }

            var package = ReadPackage(descriptor);
            await CommitModuleDeletionAsync(database, module, descriptor, package, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await SynchronizeAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            return true;
        }, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Deletes every listed file, each of which must exist (Manifest) and still match its hash
    /// (Collision). The descriptor is then rewritten as a Removed record with no files instead of
    /// being deleted, and the module row is removed last.
    /// </summary>
    private static Task CommitModuleDeletionAsync(IDatabase database, Module module, ConfigurationFile descriptor, ModulePackage package, CancellationToken cancellationToken)
    {
        return database.ExecuteInTransactionAsync(async delegate (IDatabaseTransaction transaction)
        {
            foreach (string path in package.Files.Keys)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ConfigurationFile configurationFile = transaction.FirstOrDefault<ConfigurationFile>((@file) => @file.Path == path) ?? throw ModuleError("Manifest");
                if (ConfigurationChangeHash.ComputeSha(configurationFile.Content) != package.Files[path])
                {
                    throw ModuleError("Collision");
                }

                await transaction.DeleteAsync(configurationFile).ConfigureAwait(continueOnCapturedContext: false);
            }

            cancellationToken.ThrowIfCancellationRequested();
            descriptor.Content = JsonSerializer.SerializeToUtf8Bytes(package with
            {
                Files = new Dictionary<string, string>(),
                Removed = true
            });
            await transaction.UpdateAsync(descriptor).ConfigureAwait(continueOnCapturedContext: false);
            await transaction.DeleteAsync(module).ConfigureAwait(continueOnCapturedContext: false);
        });
    }
}
