/*
 * Writes text content to a repository path, either through a tracked text file or as a stored
 * asset, then synchronizes. Both methods validate the path, open a scope from agh for the
 * database, match tracked files case-insensitively, and check the destination against every
 * tracked file and asset path before saving. AddFileAsync takes a string and guards it with ETags,
 * while EditTextFileAsync takes raw bytes and an overwrite flag.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PowerShellUniversal.Extensibility;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal.Repository;

namespace PowerShellUniversal.Configuration
{
    public partial class ConfigurationFileSync : IConfigurationFileSync
    {
        public async Task<string> AddFileAsync(string relative, string content, string expectedETag, CancellationToken cancellationToken)
        {
            ValidateEdit(relative, true);
            using var scope = agh.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IDatabase>();
            string current = await ReadTextAsync(relative, cancellationToken);
            var files = await GetTextFilesAsync(scope.ServiceProvider);
            var file = files.SingleOrDefault(file => file.Path.Equals(relative, StringComparison.OrdinalIgnoreCase));
            // Refuses a file on disk that is neither tracked nor readable through ReadTextAsync,
            // so existing untracked content is never silently replaced.
            if (file == null && current == null && File.Exists(Path.Combine(agi.RepositoryDirectory, relative)))
                throw new IOException("An unmanaged file already exists at this path. Import it explicitly before editing.");
            // The expected tag may be a comma-separated list; the write proceeds if any entry is
            // "*" or equals the hash of the current text. When current is null no entry can match,
            // so any non-blank tag returns null; a blank tag skips the check entirely.
            if (!string.IsNullOrWhiteSpace(expectedETag) && !expectedETag.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Any(value => current != null && (value == "*" || value == ConfigurationChangeHash.ComputeETag(current))))
                return null;
            var assetPaths = await GetAssetPathsAsync(db);
            ValidateFileDestination(relative, files.Select(file => file.Path).Concat(assetPaths));
            if (file != null)
            {
                ConfigurationTextEncoding.Validate(content, relative);
                await file.Save(content);
            }
            else
            {
                ConfigurationTextEncoding.RequireTextAsset(relative);
                string normalizedPath = relative.ToLowerInvariant();
                var existingAsset = await db.GetTable<ConfigurationFile>().FirstOrDefaultAsync(file => file.Path.ToLower() == normalizedPath);
                // New assets get strict UTF-8 with a BOM; existing assets keep their detected
                // encoding and BOM flag (Item2).
                var encoding = existingAsset == null
                    ? ((Encoding)new UTF8Encoding(true, true), true)
                    : GetAssetEncoding(existingAsset.Content, relative);
                // Without a BOM in the target encoding, a leading U+FEFF in the content could not
                // be told apart from a BOM on the next read.
                if (!encoding.Item2 && content.StartsWith('\ufeff'))
                    throw ConfigurationTextEncoding.Error("AmbiguousBom", relative, encoding.Item1.WebName);
                var bytes = ConfigurationTextEncoding.Encode(content, relative, encoding.Item1, encoding.Item2);
                if (IsWithin(relative, "Modules"))
                {
                    // Paths under Modules may only update an existing module file, never create
                    // one.
                    if (existingAsset == null || !await IsModuleFileAsync(relative).ConfigureAwait(false)) throw ModuleError("External");
                    await SaveModuleFileAsync(relative, bytes, cancellationToken).ConfigureAwait(false);
                }
                else await SaveAssetAsync(db, relative, bytes, true);
            }
            await SynchronizeAsync(cancellationToken);
            // The returned tag is hashed from the content string as passed in, not from the
            // encoded bytes.
            return ConfigurationChangeHash.ComputeETag(content);
        }

        public async Task<bool> EditTextFileAsync(string relative, bool overwrite, byte[] content, CancellationToken cancellationToken)
        {
            ValidateEdit(relative, false);
            using var scope = agh.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var files = await GetTextFilesAsync(scope.ServiceProvider);
            string[] assetPaths = await GetAssetPathsAsync(db);
            ValidateFileDestination(relative, files.Select(file => file.Path).Concat(assetPaths));
            var file = files.SingleOrDefault(file => file.Path.Equals(relative, StringComparison.OrdinalIgnoreCase));
            if (file != null)
            {
                // Only a tracked file whose Content is non-null blocks a write without overwrite.
                if (!overwrite && file.Content != null) throw new IOException("The file already exists.");
                // Bytes are decoded before validation because tracked files are saved as text.
                string decodedContent = ConfigurationTextEncoding.Decode(content, relative).Item1;
                ConfigurationTextEncoding.Validate(decodedContent, relative);
                await file.Save(decodedContent);
                await SynchronizeAsync(cancellationToken);
                return true;
            }
            if (!overwrite && File.Exists(Path.Combine(agi.RepositoryDirectory, relative))) throw new IOException("The file already exists.");
            // Untracked paths store the bytes as given, without decoding or validation.
            await SaveAssetAsync(db, relative, content, overwrite);
            await SynchronizeAsync(cancellationToken);
            return true;
        }
    }
}
