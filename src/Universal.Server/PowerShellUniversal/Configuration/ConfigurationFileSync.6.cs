/*
 * Projects configuration resources stored in the database into text files in the configuration
 * repository, and supports the reverse path, where an edited file updates or removes its resource.
 * SynchronizeAsync gathers endpoints, portal components and pages, startup scripts, scripts with
 * their documentation, dashboards with their modules and pages, optional module libraries, AI
 * agents and stored configuration files into a map keyed by path. It then writes each file whose
 * hash differs from the repository and deletes repository files that are no longer projected.
 * Invalid text is logged once per distinct failure, kept in the shared _projectionFailures map,
 * and its repository file is left in place. IsClaimedByUnmanagedResourceAsync reports whether a
 * path overlaps a resource that Managed rejects. GetTextFilesAsync exposes script, dashboard and
 * endpoint files as TextFile objects whose callbacks write edits, moves and deletions back through
 * the model services.
 */
using System.Collections.Concurrent;
using Cronos;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Callbacks;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Platform;
using UniversalAutomation;
using UniversalAutomation.Services;
namespace PowerShellUniversal.Configuration;
[Service(typeof(IConfigurationFileSync), ServiceLifetime.Singleton, false)]
public partial class ConfigurationFileSync : IConfigurationFileSync
{
    /// <summary>
    /// With preserveRepository set, an encoding failure ends the run and no repository file is
    /// deleted. Without it, invalid files are skipped and stale repository files are removed.
    /// includeModuleLibraries adds the files of every module library. Each call opens its own
    /// service scope, so the database and path services live only for this run.
    /// </summary>
    public async Task SynchronizeAsync(bool preserveRepository, bool includeModuleLibraries, CancellationToken cancellationToken = default)
    {
        // Compared ordinally, unlike the path sets below, and shared by every GetRelativePath call
        // in this run.
        var checkedDirectories = new HashSet<string>(StringComparer.Ordinal);

        await using var scope = services.CreateAsyncScope();
        var provider = scope.ServiceProvider;
        using var db = provider.GetRequiredService<IDatabase>();
        var paths = provider.GetRequiredService<IPathService>();
        // The encoding is resolved once per run, so every projected file is encoded the same way.
        // A non-empty preamble means files are written with a byte order mark.
        var encoding = ConfigurationTextEncoding.Resolve(repositoryOptions.RepositoryDirectory);
        var bom = encoding.GetPreamble().Length > 0;
        var encodingName = encoding.WebName;
        // The key is the repository-relative path and matching ignores case, so two resources
        // whose paths differ only in case count as the same file.
        var files = new Dictionary<string, ProjectedFile>(StringComparer.OrdinalIgnoreCase);
        // Filled before encoding, so a path whose text fails to encode still counts as owned and
        // cannot be claimed by a second resource.
        var ownedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Paths whose text failed to encode are excluded from the deletion pass, so the file
        // already in the repository survives until the text is fixed.
        var failedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Null path or null content means the resource has no file of that kind, so it is skipped
        // silently. Otherwise the path is made relative, claimed, encoded and added together with
        // its hash and a reader that returns the already encoded bytes.
        void Add(string? path, string? content, string resourceType, string name, long id)
        {
            if (path == null || content == null)
            {
                return;
            }

            var relative = GetRelativePath(path, checkedDirectories);
            // A second claim on the same path, including one that differs only in case, aborts the
            // whole run. A partial projection would otherwise delete or overwrite another
            // resource's file.
            if (!ownedPaths.Add(relative))
            {
                throw new InvalidOperationException($"Multiple configuration resources own '{relative}'.");
            }
            byte[] bytes;
            try
            {
                bytes = ConfigurationTextEncoding.Encode(content, relative, encoding, bom);
            }
            catch (System.ComponentModel.DataAnnotations.ValidationException exception)
            {
                if (preserveRepository)
                {
                    throw;
                }

                failedPaths.Add(relative);
                // The digest covers the UTF-16 code units of the text, so any edit to the invalid
                // content produces a new failure record.
                var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Runtime.InteropServices.MemoryMarshal.AsBytes(content.AsSpan())));
                var failure = new ProjectionFailure(digest, encodingName, resourceType, name, id);
                // ProjectionFailure is a record, so the comparison is by value. The error is
                // logged only when the content, encoding, type, name or id differs from the last
                // failure at this path, which keeps repeated runs from flooding the log.
                if (!_projectionFailures.TryGetValue(relative, out var previous) || previous != failure)
                {
                    _projectionFailures[relative] = failure;
                    services.GetRequiredService<ILogger<ConfigurationFileSync>>().LogError(exception, "Skipped invalid configuration text for {ResourceType} '{ResourceName}' at {Path}.", resourceType, name, relative);
                }
                return;
            }
            // A successful encode clears any earlier failure, so a future regression at this path
            // is logged again.
            _projectionFailures.Remove(relative);
            files.Add(relative, new(ConfigurationChangeHash.ComputeSha(bytes), () => Task.FromResult(bytes), content));
        }
        var assets = db.Get<ConfigurationFile>();
        foreach (var endpoint in await db.Endpoints.ToListAsync(cancellationToken))
        {
            Add(paths.GetEndpointPath(endpoint), endpoint.ScriptBlock, nameof(Endpoint), endpoint.Url, endpoint.Id);
        }
        foreach (var component in await db.PortalComponents.ToListAsync(cancellationToken))
        {
            // The display name comes from the highest ComponentVersion of the component and falls
            // back to component.Name when no version exists. Each file below takes its content
            // from the highest version of its own type, which can be a different version than the
            // one that supplied the name.
            var name = db.PortalComponentVersions.Where(d => d.PortalComponentId == component.Id).OrderByDescending(d => d.ComponentVersion).Select(d => d.ComponentName).FirstOrDefault() ?? component.Name;
            if (component.RazorPath != null)
            {
                Add(paths.GetItemPath(component.RazorPath, null), db.PortalComponentVersions.Where(d => d.PortalComponentId == component.Id && d.ComponentType == PortalComponentType.Razor).OrderByDescending(d => d.ComponentVersion).Select(d => d.Content).FirstOrDefault(), nameof(PortalComponent), name, component.Id);
            }
            if (component.XamlPath != null)
            {
                Add(paths.GetItemPath(component.XamlPath, null), db.PortalComponentVersions.Where(d => d.PortalComponentId == component.Id && d.ComponentType == PortalComponentType.Xaml).OrderByDescending(d => d.ComponentVersion).Select(d => d.Content).FirstOrDefault(), nameof(PortalComponent), name, component.Id);
            }
            if (component.PowerShellPath != null)
            {
                Add(paths.GetItemPath(component.PowerShellPath, null), db.PortalComponentVersions.Where(d => d.PortalComponentId == component.Id && d.ComponentType == PortalComponentType.PowerShell).OrderByDescending(d => d.ComponentVersion).Select(d => d.Content).FirstOrDefault(), nameof(PortalComponent), name, component.Id);
            }
        }
        foreach (var page in await db.PortalPages.ToListAsync(cancellationToken))
        {
            // Pages are pinned to page.ComponentVersion rather than the latest version, so all of
            // a page's files come from that one version.
            var fields = await db.PortalComponentVersions.Where(d => d.PortalComponentId == page.PortalComponentId && d.ComponentVersion == page.ComponentVersion).Select(d => new { d.ComponentName, d.ComponentType, d.Content }).ToListAsync(cancellationToken);
            var name = fields.FirstOrDefault()?.ComponentName ?? page.Name;
            if (page.XamlPath != null)
            {
                Add(paths.GetItemPath(page.XamlPath, null), fields.FirstOrDefault(d => d.ComponentType == PortalComponentType.Xaml)?.Content, nameof(PortalPage), name, page.Id);
            }
            if (page.PowerShellPath != null)
            {
                Add(paths.GetItemPath(page.PowerShellPath, null), fields.FirstOrDefault(d => d.ComponentType == PortalComponentType.PowerShell)?.Content, nameof(PortalPage), name, page.Id);
            }
        }
        foreach (IConfigurationScript configurationScript in provider.GetServices<IConfigurationScript>())
        {
            // Startup scripts always live under .universal and carry id 0, since they are services
            // rather than database rows.
            Add($@".universal/{configurationScript.FileName}", configurationScript.GetText(), "StartupScript", Path.GetFileNameWithoutExtension(configurationScript.FileName), 0);
        }

        foreach (var script in await db.Scripts.ToListAsync(cancellationToken))
        {
            var path = paths.GetScriptPath(script);
            Add(path, script.Content, nameof(Script), script.Name, script.Id);
            // Documentation becomes a sibling .md file. When Documentation is null, Add skips it.
            Add(Path.ChangeExtension(path, ".md"), script.Documentation, nameof(Script), script.Name, script.Id);
        }
        foreach (var app in await db.Dashboards.ToListAsync(cancellationToken))
        {
            // A dashboard without FilePath defaults to dashboards/<Name>/<Name>.ps1, and its
            // module and pages sit next to that file. For example, Name "Ops" gives
            // dashboards/Ops/Ops.ps1, dashboards/Ops/Ops.psm1 and dashboards/Ops/pages/<page>.ps1.
            var path = paths.GetItemPath(app.FilePath ?? Path.Combine("dashboards", app.Name, app.Name + ".ps1"), null);
            Add(path, app.Content, nameof(Dashboard), app.Name, app.Id);
            Add(Path.ChangeExtension(path, ".psm1"), app.ModuleContent, nameof(Dashboard), app.Name, app.Id);
            foreach (var page in app.Pages ?? new List<DashboardPage>())
            {
                Add(Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, "pages", page.Name + ".ps1"), page.Definition, nameof(DashboardPage), page.Name, page.Id);
            }
        }
        if (includeModuleLibraries)
        {
            var modules = provider.GetRequiredService<IModuleService>();
            // Distinct keeps a library that is reported more than once from being projected twice,
            // which would trip the duplicate-owner check in Add.
            foreach (var library in modules.GetLibraries().Select(d => d.Name).Distinct())
            {
                foreach (var content in await modules.GetFilesAsync(library))
                {
                    Add(Path.Combine(paths.ModulesFolder, library, content.Path), content.Content, nameof(PowerShellModuleLibrary), library, 0);
                }
            }
        }
        foreach (var agent in await db.AiAgents.ToListAsync(cancellationToken))
        {
            Add(Path.Combine(agent.SourceModuleBase ?? string.Empty, agent.InstructionsFilePath), agent.Instructions, nameof(AiAgent), agent.Name, agent.Id);
        }

        // Stored configuration files fill whatever paths no resource projected. Only id, path and
        // hash are loaded here; content is read lazily when a write is actually needed.
        foreach (var asset in await assets.Select(file => new { file.Id, file.Path, file.ContentHash }).ToListAsync(cancellationToken))
        {
            if (files.ContainsKey(asset.Path))
            {
                continue;
            }

            var hash = asset.ContentHash;
            // A missing hash is computed from the stored content and saved back. The update
            // matches only while the hash is still null and the content is unchanged, so a
            // concurrent edit is not given a stale hash.
            if (hash == null)
            {
                var existing = await assets.GetAsync(asset.Id).ConfigureAwait(false);
                if (existing == null)
                {
                    continue;
                }

                hash = ConfigurationChangeHash.ComputeSha(existing.Content);
                await assets.ExecuteAsync(query => query.Where(file => file.Id == asset.Id && file.ContentHash == null && file.Content == existing.Content).ExecuteUpdateAsync(update => update.SetProperty(file => file.ContentHash, hash), cancellationToken));
            }

            // The reader loads the row again at write time and throws IOException if the row is
            // gone or its content no longer hashes to the value already compared. This prevents
            // writing content that does not match the hash recorded for the run.
            files.Add(asset.Path, new(hash, async () =>
            {
                var stored = await assets.GetAsync(asset.Id).ConfigureAwait(false);
                if (stored == null)
                {
                    throw new IOException("A managed file changed during synchronization.");
                }
                if (ConfigurationChangeHash.ComputeSha(stored.Content) != hash)
                {
                    throw new IOException("A managed file changed during synchronization.");
                }
                return stored.Content;
            }, null));
        }

        // next is the target state of the repository as a map from path to hash, the set that
        // deletions are checked against.
        var next = files.ToDictionary(pair => pair.Key, pair => pair.Value.Hash, StringComparer.OrdinalIgnoreCase);
        var repositoryHashes = await Repository.GetHashesAsync(cancellationToken);
        // Assembly files under Modules/ are never projected from the database, so the ones already
        // in the repository are carried into next and survive the deletion pass.
        foreach (var pair in repositoryHashes.Where(pair => !next.ContainsKey(pair.Key) && pair.Key.StartsWith("Modules/", StringComparison.OrdinalIgnoreCase) && pair.Key.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            next[pair.Key] = pair.Value;
        }

        foreach (var (path, file) in files)
        {
            // A path absent from the repository yields null, which never equals a computed hash,
            // so new files are always written and unchanged files are skipped.
            if (repositoryHashes.GetValueOrDefault(path) != file.Hash)
            {
                await Repository.WriteAsync(path, await file.OpenAsync(cancellationToken), cancellationToken);
            }
        }

        // Recorded before the deletions, so the log below singles out files that no resource or
        // stored file claims at all.
        var untracked = repositoryHashes.Where(file => !next.ContainsKey(file.Key)).Select(file => file.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Nothing is deleted when preserveRepository is set. Otherwise a path is removed when next
        // lacks it, or, outside Windows, when next holds it only under different casing, so the
        // casing written above replaces the old entry. Paths that failed to encode are always
        // kept.
        foreach (var path in repositoryHashes.Where(pair => !preserveRepository && (!next.ContainsKey(pair.Key) || !OperatingSystem.IsWindows() && !next.Keys.Contains(pair.Key, StringComparer.Ordinal))).Select(pair => pair.Key).Where(path => !failedPaths.Contains(path)).ToList())
        {
            if (untracked.Contains(path))
            {
                services.GetRequiredService<ILogger<ConfigurationFileSync>>().LogInformation("Deleting untracked configuration file at {RepositoryPath}.", path);
            }

            await Repository.DeleteAsync(path, cancellationToken);
        }
    }
    /// <summary>
    /// A path is claimed when IsWithin holds in either direction between it and a file or folder of
    /// a resource that Managed rejects. Scripts bound to a module are ignored, dashboards are
    /// compared by their whole folder, and startup scripts are compared by their .universal path.
    /// </summary>
    private async Task<bool> IsClaimedByUnmanagedResourceAsync(string relative, CancellationToken cancellationToken)
    {
        await using var scope = services.CreateAsyncScope();
        var provider = scope.ServiceProvider;
        using var db = provider.GetRequiredService<IDatabase>();
        var paths = provider.GetRequiredService<IPathService>();
        bool Overlaps(string? candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return false;
            }

            // Each candidate is resolved against the repository directory, re-relativised and
            // given forward slashes, so an absolute and a relative form of the same location
            // compare alike.
            var full = Path.GetFullPath(Path.IsPathFullyQualified(candidate) ? candidate : Path.Combine(repositoryOptions.RepositoryDirectory, candidate));
            var candidateRelative = Path.GetRelativePath(repositoryOptions.RepositoryDirectory, full).Replace('\\', '/');
            return IsWithin(candidateRelative, relative) || IsWithin(relative, candidateRelative);
        }

        // The resource kinds are checked in order with ||, so later tables are not scanned once
        // one match is found.
        return (await db.Scripts.ToListAsync(cancellationToken)).Any(script => !Managed(script) && string.IsNullOrWhiteSpace(script.Module) && (Overlaps(paths.GetScriptPath(script)) || Overlaps(Path.ChangeExtension(paths.GetScriptPath(script), ".md"))))
            || (await db.Dashboards.ToListAsync(cancellationToken)).Any(app => !Managed(app) && Overlaps(Path.GetDirectoryName(paths.GetItemPath(app.FilePath ?? Path.Combine("dashboards", app.Name, app.Name + ".ps1"), null))))
            || (await db.Endpoints.ToListAsync(cancellationToken)).Any(endpoint => !Managed(endpoint) && Overlaps(paths.GetEndpointPath(endpoint)))
            || (await db.AiAgents.ToListAsync(cancellationToken)).Any(agent => !Managed(agent) && Overlaps(Path.Combine(agent.SourceModuleBase ?? string.Empty, agent.InstructionsFilePath)))
            || (await db.PortalComponents.ToListAsync(cancellationToken)).Any(component => !Managed(component) && (Overlaps(component.RazorPath) || Overlaps(component.XamlPath) || Overlaps(component.PowerShellPath)))
            || (await db.PortalPages.ToListAsync(cancellationToken)).Any(page => !Managed(page) && (Overlaps(page.XamlPath) || Overlaps(page.PowerShellPath)))
            || provider.GetServices<IConfigurationScript>().Any(script => IsWithin(relative, ".universal/" + script.FileName) || IsWithin(".universal/" + script.FileName, relative));
    }
    /// <summary>
    /// Returns one entry per editable file, tied to its model and id. The caller decides whether to
    /// call Set, Move or Delete, and MoveFiles lists the companion files that must move with the
    /// main file.
    /// </summary>
    private async Task<List<TextFile>> GetTextFilesAsync(IServiceProvider provider, IDatabase db, CancellationToken cancellationToken)
    {
        var result = new List<TextFile>();
        var paths = provider.GetRequiredService<IPathService>();
        // set and move change the item in memory first and then persist it through the model
        // service for T. deletesResource false marks a file whose removal only clears a field
        // instead of deleting the owning resource.
        void Add<T>(string? path, string? content, T item, Action<string> set, Func<Task> delete, Action<string>? move = null, bool deletesResource = true, Func<string, IEnumerable<(string OldPath, string NewPath)>>? moveFiles = null) where T : class, IModel
        {
            if (path == null)
            {
                return;
            }

            var relative = GetRelativePath(path);
            var modelService = provider.GetRequiredService<IModelService<T>>();
            result.Add(new TextFile(relative, content, async value =>
            {
                set(value);
                await modelService.UpdateAsync(item);
            }, delete, move == null ? null : async destination =>
            {
                move(destination);
                await modelService.UpdateAsync(item);
            }, typeof(T), item.Id, deletesResource, moveFiles));
        }

        foreach (var script in await db.Scripts.ToListAsync(cancellationToken))
        {
            var service = provider.GetRequiredService<IModelService<Script>>();
            var path = paths.GetScriptPath(script);
            // Moving a script stores its new path relative to the script base folder from the
            // first settings row. Its .md file moves along only when Documentation is set.
            Add(path, script.Content, script, value => script.Content = value, () => service.DeleteAsync(script),
                destination => script.FullPath = RelativeToBase(destination, db.Settings.First().ScriptBaseFolder),
                moveFiles: destination => script.Documentation != null
                    ? [(GetRelativePath(Path.ChangeExtension(path, ".md")), Path.ChangeExtension(destination, ".md"))]
                    : Array.Empty<(string, string)>());
            // Deleting the documentation file only clears Documentation and keeps the script.
            Add(Path.ChangeExtension(path, ".md"), script.Documentation, script, value => script.Documentation = value, async () =>
            {
                script.Documentation = null;
                await service.UpdateAsync(script);
            }, deletesResource: false);
        }

        foreach (var app in await db.Dashboards.ToListAsync(cancellationToken))
        {
            var service = provider.GetRequiredService<IModelService<Dashboard>>();
            var path = paths.GetItemPath(app.FilePath ?? Path.Combine("dashboards", app.Name, app.Name + ".ps1"), null);
            // Moving a dashboard carries its .psm1 and every page file into the same layout under
            // the destination folder.
            Add(path, app.Content, app, value => app.Content = value, () => service.DeleteAsync(app),
                destination => app.FilePath = destination,
                moveFiles: destination => new[] { (GetRelativePath(Path.ChangeExtension(path, ".psm1")), Path.ChangeExtension(destination, ".psm1")) }
                    .Concat((app.Pages ?? new List<DashboardPage>()).Select(page => (GetRelativePath(Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, "pages", page.Name + ".ps1")), Path.Combine(Path.GetDirectoryName(destination) ?? string.Empty, "pages", page.Name + ".ps1")))));
            Add(Path.ChangeExtension(path, ".psm1"), app.ModuleContent, app, value => app.ModuleContent = value, async () =>
            {
                app.ModuleContent = null;
                await service.UpdateAsync(app);
            }, deletesResource: false);

            foreach (var page in app.Pages ?? new List<DashboardPage>())
            {
                var pagePath = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, "pages", page.Name + ".ps1");
                var serializer = provider.GetRequiredService<IPowerShellSerializer<DashboardPage>>();
                var pageService = provider.GetRequiredService<IModelService<DashboardPage>>();
                result.Add(new TextFile(GetRelativePath(pagePath), page.Definition, async value =>
                {
                    // Page text is validated, written to a temporary file and parsed as a page
                    // definition, which must yield exactly one page. The parsed page keeps the
                    // original id, dashboard and file name and is saved with Serialize false, so
                    // the text is stored as given rather than regenerated. The temporary file is
                    // deleted even when parsing fails.
                    ConfigurationTextEncoding.Validate(value, pagePath);
                    var temporary = Path.Combine(Path.GetTempPath(), $"psu-page-{Guid.NewGuid():N}.ps1");
                    try
                    {
                        await File.WriteAllTextAsync(temporary, value);
                        var parsed = serializer.Deserialize(temporary, Path.GetDirectoryName(path), false, null, null, null, false);
                        if (!parsed.Success || parsed.Items == null || parsed.Items.Count() != 1)
                        {
                            throw new InvalidOperationException(parsed.Error ?? "A page file must define exactly one page.");
                        }

                        var updated = parsed.Items.Single();
                        updated.Id = page.Id;
                        updated.DashboardId = app.Id;
                        updated.FileName = pagePath;
                        updated.Definition = value;
                        await pageService.UpdateAsync(new ModelOperationContext<DashboardPage>(updated) { Serialize = false });
                    }
                    finally
                    {
                        File.Delete(temporary);
                    }
                }, () => pageService.DeleteAsync(page), null, typeof(DashboardPage), page.Id));
            }
        }

        foreach (var endpoint in await db.Endpoints.ToListAsync(cancellationToken))
        {
            var service = provider.GetRequiredService<IModelService<Endpoint>>();
            // The endpoint base folder is found by asking for the path of an endpoint with an
            // empty Path. A moved endpoint stores its destination relative to that folder.
            Add(paths.GetEndpointPath(endpoint), endpoint.ScriptBlock, endpoint, value => endpoint.ScriptBlock = value, () => service.DeleteAsync(endpoint),
                destination => endpoint.Path = RelativeToBase(destination, paths.GetEndpointPath(new Endpoint { Path = string.Empty })));
        }

        return result;
    }
    /// <summary>
    /// Holds a file's hash together with a reader for its bytes. Projected text is already encoded
    /// in memory, while stored files are read only when OpenAsync is called. The cancellation token
    /// is not passed to the reader.
    /// </summary>
    private sealed class ProjectedFile(string hash, Func<Task<byte[]>> read, string? content)
    {
        public string Hash { get; } = hash;
        public string? Content { get; } = content;
        public Task<byte[]> OpenAsync(CancellationToken cancellationToken) => read();
    }
    /// <summary>
    /// Value equality on these fields is what decides whether a repeated failure is logged again.
    /// </summary>
    private sealed record ProjectionFailure(string SourceHash, string Encoding, string ResourceType, string ResourceName, long Id);
    private sealed class TextFile(string path, string? content, Func<string, Task> set, Func<Task> delete, Func<string, Task>? move, Type model, long id, bool deletesResource = true, Func<string, IEnumerable<(string OldPath, string NewPath)>>? moveFiles = null)
    {
        public string Path { get; } = path;
        public string? Content { get; } = content;
        public Task Set(string content) => set(content);
        public Task Delete() => delete();
        public Func<string, Task>? Move { get; } = move;
        /// <summary>
        /// Returns the text together with the model type name and id, so a consumer can trace the
        /// file back to its resource.
        /// </summary>
        public Task<FileContents> GetFileContents() => Task.FromResult(new FileContents { Contents = Content, AdditionalData = new() { { "objectType", model.Name }, { "id", id.ToString() } } });
        /// <summary>
        /// Defaults to no companion files when none were supplied.
        /// </summary>
        public Func<string, IEnumerable<(string OldPath, string NewPath)>> MoveFiles { get; } = moveFiles ?? (_ => []);
        public bool DeletesResource { get; } = deletesResource;
    }
}
