/*
 * Writes edited configuration text either through an already tracked text file or as a stored
 * asset or module file, and then resynchronizes. SaveTextFileAsync takes decoded text and checks
 * an optional ETag for optimistic concurrency, while CreateTextFileAsync takes raw bytes and an
 * overwrite flag. Both validate the path, check the destination against tracked text paths and
 * asset paths, and call SynchronizeAsync after every write.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Configuration;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Services;
using PowerShellUniversal.Authentication;

namespace PowerShellUniversal.Configuration
{
    public partial class ConfigurationFileSync : IConfigurationFileSync
    {
        public async Task<string?> SaveTextFileAsync(string relative, string content, string? expectedETag, string changeId, CancellationToken cancellationToken)
        {
            ValidateEdit(relative, true, false);
            using var scope = _serviceProvider.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var current = await ReadTextAsync(relative, cancellationToken);
            var files = await GetTextFilesAsync(scope.ServiceProvider);
            var existing = files.SingleOrDefault(file => file.Path.Equals(relative, StringComparison.OrdinalIgnoreCase));
            // A file on disk that is neither tracked nor readable is refused, so an unmanaged file
            // is not silently replaced.
            if (existing == null && current == null && File.Exists(Path.Combine(_repositoryOptions.RepositoryDirectory, relative))) throw new IOException("An unmanaged file already exists at this path. Import it explicitly before editing.");
            // expectedETag may hold several comma-separated values, and "*" matches any existing
            // content. A match needs current text, so any ETag sent for a missing file returns
            // null, which signals a conflict to the caller.
            if (!string.IsNullOrWhiteSpace(expectedETag) && !expectedETag.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Any(value => current != null && (value == "*" || value == ConfigurationChangeHash.ComputeETag(current)))) return null;
            ValidateFileDestination(relative, files.Select(file => file.Path).Concat(await GetAssetPathsAsync(database)));
            if (existing != null) { ConfigurationTextEncoding.Validate(content, relative); await existing.Save(content); }
            else {
                ConfigurationTextEncoding.RequireTextAsset(relative);
                // Lowering both sides gives the case-insensitive match that OrdinalIgnoreCase
                // gives for tracked files.
                var key = relative.ToLowerInvariant();
                var asset = await database.GetTable<ConfigurationFile>().FirstOrDefaultAsync(file => file.Path.ToLower() == key);
                // A new asset defaults to strict UTF-8 with no BOM (the second tuple item). An
                // existing asset keeps the encoding and BOM detected from its stored bytes.
                var source = asset == null ? (new UTF8Encoding(true, true), false) : GetAssetEncoding(asset.Content, relative);
                // When the target keeps no BOM, a leading U+FEFF in the text can't be told apart
                // from a BOM, so it is rejected.
                if (!source.Item2 && content.StartsWith('\uFEFF')) throw ConfigurationTextEncoding.Error("AmbiguousBom", relative, source.Item1.WebName);
                var encoded = ConfigurationTextEncoding.Encode(content, relative, source.Item1, source.Item2);
                // A path under Modules is only written when an asset already exists there and is a
                // module file.
                if (IsWithin(relative, "Modules")) { if (asset == null || !await IsModuleFileAsync(relative).ConfigureAwait(false)) throw ModuleError("External"); await SaveModuleFileAsync(relative, encoded, cancellationToken).ConfigureAwait(false); }
                else await SaveAssetAsync(database, relative, encoded, true);
            }
            await SynchronizeAsync(cancellationToken);
            // The ETag is computed from the submitted text, not from the encoded bytes.
            return ConfigurationChangeHash.ComputeETag(content);
        }
        public async Task<bool> CreateTextFileAsync(string relative, byte[] content, bool overwrite, string changeId, CancellationToken cancellationToken)
        {
            ValidateEdit(relative, false, false);
            using var scope = _serviceProvider.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var files = await GetTextFilesAsync(scope.ServiceProvider);
            ValidateFileDestination(relative, files.Select(file => file.Path).Concat(await GetAssetPathsAsync(database)));
            var existing = files.SingleOrDefault(file => file.Path.Equals(relative, StringComparison.OrdinalIgnoreCase));
            // A tracked entry blocks the save only when overwrite is false and it already has
            // content. The bytes are decoded and validated as text before saving.
            if (existing != null) { if (!overwrite && existing.Content != null) throw new IOException("The file already exists."); var text = ConfigurationTextEncoding.Decode(content, relative).Item1; ConfigurationTextEncoding.Validate(text, relative); await existing.Save(text); await SynchronizeAsync(cancellationToken); return true; }
            // For untracked paths, any file already on disk blocks creation unless overwrite is
            // set.
            if (!overwrite && File.Exists(Path.Combine(_repositoryOptions.RepositoryDirectory, relative))) throw new IOException("The file already exists.");
            await SaveAssetAsync(database, relative, content, overwrite);
            await SynchronizeAsync(cancellationToken);
            return true;
        }
    }
}
