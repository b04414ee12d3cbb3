/*
 * Moves, renames or copies managed repository paths, and publishes a module from a manifest in the
 * repository. MoveAsync sorts everything under the source into resource-backed text files and raw
 * stored configuration rows. It validates every destination before changing anything. It then
 * relocates resources through their own callbacks, or writes copies as stored files, and rewrites
 * stored rows in one database transaction before synchronizing. UpsertModuleAsync reads the module
 * directory from disk and hands its files to the shared publish path.
 */
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Automation;
using PowerShellUniversal.Data;
using PowerShellUniversal.Services;

namespace PowerShellUniversal.Configuration;

public partial class ConfigurationFileSync : IConfigurationFileSync
{
    public async Task<bool> MoveAsync(string source, string destination, bool copy, bool overwrite, CancellationToken cancellationToken)
    {
        // A case-only rename, such as "Scripts/A.ps1" to "scripts/a.ps1", must not fail the
        // existence checks below, because the destination matches the source's own row.
        var caseOnlyMove = !copy && source.Equals(destination, StringComparison.OrdinalIgnoreCase);

        ValidateEdit(source, false);
        ValidateEdit(destination, false);
        
        using var scope = scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IDatabase>();
        // These normalized forms are used for every prefix comparison and path rewrite below.
        var normalizedSource = ValidateEdit(source, false);
        var normalizedDestination = ValidateEdit(destination, false);
        var files = await GetTextFilesAsync(scope.ServiceProvider);
        // Targets are resource files that have loaded text content. Assets are raw rows from the
        // ConfigurationFile table.
        var targets = files
            .Where(file => file.Content != null && IsWithin(file.Path, normalizedSource))
            .ToArray();
        var configurationFiles = await db.GetTable<ConfigurationFile>().GetAsync();
        var assets = configurationFiles
            .Where(file => IsWithin(file.Path, normalizedSource))
            .ToArray();
        // Any asset under module packages or the Modules directory blocks the whole call before
        // anything is changed.
        if (assets.Any(asset => IsWithin(asset.Path, ModulePackages) || IsWithin(asset.Path, "Modules")))
        {
            throw ModuleError("External");
        }

        if (!copy && targets.Any(file => file.Move == null))
        {
            throw new InvalidOperationException("Rename this resource through its resource editor.");
        }

        // A move can relocate at most one resource, so a directory holding several resources fails
        // here.
        if (!copy && targets.Length > 1)
        {
            throw new InvalidOperationException("Move configuration resources through their resource editors before moving the containing directory.");
        }

        // Each destination keeps the part of the path after the source prefix. For example, moving
        // "scripts/a" to "scripts/b" maps "scripts/a/x.ps1" to "scripts/b/x.ps1". Moves also add
        // the extra files each resource reports through MoveFiles for its new path.
        IEnumerable<(string Source, string Destination)> pairs = targets.Select(file => file.Path).Concat(assets.Select(file => file.Path))
            .Select(original => (original, normalizedDestination + original[normalizedSource.Length..]));
        if (!copy)
            pairs = pairs.Concat(targets.SelectMany(target => target.MoveFiles?.Invoke(normalizedDestination + target.Path[normalizedSource.Length..]) ?? []));

        // This pass only validates, so a conflicting destination fails the call before any file or
        // row changes.
        foreach (var pair in pairs)
        {
            var validatedPath = ValidateEdit(pair.Destination, false);
            var storageKey = validatedPath.ToLowerInvariant();

            // Pairs whose destination differs from the source only in case are skipped, which
            // keeps a case-only rename from colliding with itself.
            if (validatedPath.Equals(pair.Source, StringComparison.OrdinalIgnoreCase))
                continue;

            ValidateFileDestination(validatedPath, files.Select(file => file.Path).Concat(configurationFiles.Select(file => file.Path)));

            if (files.Any(file => file.Path.Equals(validatedPath, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("A resource already owns the destination file.");

            // Without overwrite, a destination is taken if a stored row matches it
            // case-insensitively or a file exists under the repository directory.
            var exists = !overwrite
                && (await db.GetTable<ConfigurationFile>().AnyAsync(file => file.Path.ToLower() == storageKey)
                    || File.Exists(Path.Combine(environment.RepositoryDirectory, validatedPath)));
            if (exists)
            {
                throw new IOException("The destination already exists.");
            }
        }

        var assetContent = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        if (copy)
        {
            foreach (var target in targets)
            {
                // Copied resources are encoded with the encoding from the first settings row,
                // defaulting to "utf-8-bom", before any destination is written.
                var (encoding, bom) = ConfigurationTextEncoding.Projection(db.Settings.FirstOrDefault()?.FileEncoding ?? "utf-8-bom", target.Path);
                assetContent.Add(target.Path, ConfigurationTextEncoding.Encode(target.Content ?? string.Empty, target.Path, encoding, bom));
            }
        }

        foreach (var target in targets)
        {
            var newPath = normalizedDestination + target.Path[normalizedSource.Length..];
            var key = newPath.ToLowerInvariant();
            // The stored-row check is repeated just before each write. It is skipped for case-only
            // moves and when overwriting.
            if (caseOnlyMove == false && overwrite == false && await db.GetTable<ConfigurationFile>().AnyAsync(file => file.Path.ToLower() == key))
                throw new IOException("The destination already exists.");

            // A copy stores the encoded text as a configuration file at the new path. A move
            // delegates to the resource's own Move callback.
            if (copy)
                await SaveAssetAsync(db, newPath, assetContent[target.Path], overwrite);
            else if (target.Move != null)
                await target.Move(newPath);
        }

        foreach (var asset in assets)
        {
            var newPath = normalizedDestination + asset.Path[normalizedSource.Length..];
            if (files.Any(file => file.Path.Equals(newPath, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("A resource already owns the destination file.");
        }

        // All stored rows are rewritten in one transaction. In a case-only rename where the lookup
        // finds the asset itself, only the path is updated and the row is kept. Otherwise the
        // destination row is overwritten or inserted, and for moves the source row is deleted.
        await db.ExecuteInTransactionAsync(async transaction =>
        {
            foreach (var asset in assets)
            {
                var newPath = normalizedDestination + asset.Path[normalizedSource.Length..];
                var key = newPath.ToLowerInvariant();
                var existing = transaction.FirstOrDefault<ConfigurationFile>(item => item.Path.ToLower() == key);
                if (caseOnlyMove && existing?.Id == asset.Id)
                {
                    existing.Path = newPath;
                    await transaction.UpdateAsync(existing);
                    continue;
                }

                if (existing != null)
                {
                    if (!overwrite)
                        throw new IOException("The destination already exists.");
                    existing.Content = asset.Content;
                    await transaction.UpdateAsync(existing);
                }
                else
                {
                    await transaction.InsertAsync(new ConfigurationFile
                    {
                        Path = newPath,
                        Content = asset.Content
                    });
                }

                if (!copy)
                    await transaction.DeleteAsync(asset);
            }
        });

        // An empty source is reported only after the transaction has run with nothing to do.
        if (targets.Length == 0 && assets.Length == 0)
            throw new FileNotFoundException("No managed file exists at this path.", source);

        // Synchronization runs only after every move and database write has succeeded.
        await SynchronizeAsync(cancellationToken);
        return true;
    }

    public async Task<Module> UpsertModuleAsync(string manifestPath, CancellationToken cancellationToken)
    {
        var (manifest, relativePath) = ValidateModuleManifest(manifestPath);
        var localManifest = Path.Combine(environment.RepositoryDirectory, relativePath);
        var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // Files from the manifest's directory on disk are collected into a case-insensitive map
        // that is passed to publishing.
        await ReadLocalModuleDirectoryAsync(localManifest, assets, cancellationToken).ConfigureAwait(false);
        using var scope = scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IDatabase>();
        // A stored module may hold either the relative manifest or this absolute path, so the
        // lookup accepts both.
        localManifest = Path.Combine(environment.RepositoryDirectory, manifest.Replace('/', Path.DirectorySeparatorChar));
        var existing = await db.Modules.FirstOrDefaultAsync(module => module.Path == manifest || module.Path == localManifest).ConfigureAwait(false);
        var module = existing ?? new Module { Path = manifest };
        var package = existing == null ? null : await GetPackageAsync(db, existing.Id).ConfigureAwait(false);

        // A module that already has a package cannot be upserted from a local manifest and raises
        // a conflict.
        if (package != null)
        {
            throw new ConfigurationModuleConflictException(ConfigurationTextEncoding.ModuleError("Conflict"));
        }

        // Assigning Path again turns a row that was found by its absolute path into the relative
        // manifest form.
        module.Path = manifest;
        return await PublishModuleCoreAsync(module, assets, package == null ? null : ConfigurationChangeHash.ComputeSha(package.Content), true, cancellationToken).ConfigureAwait(false);
    }
}
