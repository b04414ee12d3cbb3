/*
 * Keeps an in-memory map from script full path to script text and searches it for the first
 * case-insensitive occurrence of a text in each script, reporting the line number and a trimmed
 * excerpt of that line. Update and Remove change the map under a lock and bump a version counter.
 * SearchAsync answers from cached text where it can and loads the rest outside the lock. It adds
 * the loaded text to the cache only if no Update or Remove ran during the load, so an older read
 * never replaces newer content.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Configuration;

[Service(typeof(IScriptContentIndex), ServiceLifetime.Singleton, false)]
public sealed class ScriptContentIndex : IScriptContentIndex
{
    private IServiceScopeFactory scopeFactory;
    private ILogger<ScriptContentIndex> logger;
    private const int MaxLineLength = 200;
    private readonly ConcurrentDictionary<string, string> _contents;
    private readonly object _cacheLock;
    /// <summary>
    /// Incremented by every Update and Remove, including removal of a path that is not cached, and
    /// compared by SearchAsync before and after loading.
    /// </summary>
    private long _version;

    public ScriptContentIndex(IServiceScopeFactory scopeFactory, ILogger<ScriptContentIndex> logger)
    {
        this.scopeFactory = scopeFactory;
        this.logger = logger;
        _contents = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        _cacheLock = new();
    }

    public void Update(string fullPath, string content)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fullPath);

        lock (_cacheLock)
        {
            _version++;

            if (content is null)
            {
                _contents.TryRemove(fullPath, out _);
                return;
            }

            _contents[fullPath] = content;
        }
    }

    public void Remove(string fullPath)
    {
        Update(fullPath, null);
    }

    public async Task<IReadOnlyList<ScriptContentMatch>> SearchAsync(IEnumerable<Script> scripts, string searchText, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scripts);

        var matches = new List<ScriptContentMatch>();
        if (string.IsNullOrWhiteSpace(searchText))
            return matches;

        List<Script> uncached = null;
        var processedPaths = new HashSet<string>(StringComparer.Ordinal);
        foreach (var script in scripts)
        {
            // Blank paths are skipped, and for duplicate paths only the first script is searched,
            // so each path yields at most one match.
            if (string.IsNullOrWhiteSpace(script.FullPath) || !processedPaths.Add(script.FullPath))
                continue;

            if (_contents.TryGetValue(script.FullPath, out var content))
                AddMatch(matches, script.FullPath, content, searchText);
            else
                (uncached ??= []).Add(script);
        }

        if (uncached is null)
            return matches;

        long version;
        lock (_cacheLock)
        {
            version = _version;
        }

        // Loading runs without holding the lock, so Update and Remove are not blocked while files
        // are read.
        var loaded = await LoadAsync(uncached, cancellationToken).ConfigureAwait(false);

        lock (_cacheLock)
        {
            // If the version moved, the loaded text is still used for this search's results but is
            // not cached. TryAdd also never overwrites an entry that is already present.
            if (_version == version)
            {
                foreach (var (fullPath, content) in loaded)
                    _contents.TryAdd(fullPath, content);
            }
        }

        // Matches from loaded scripts come after all cached matches, so results do not follow the
        // order of the input.
        foreach (var (fullPath, content) in loaded)
            AddMatch(matches, fullPath, content, searchText);

        return matches;
    }

    private static ScriptContentMatch FindMatch(string fullPath, string content, string searchText)
    {
        var index = content.IndexOf(searchText, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
            return null;

        // Example: content "ab\ncd foo" with search "foo" gives index 6, lineStart 3, lineEnd 9
        // (no later newline), lineNumber 2 and line "cd foo".
        var lineStart = index == 0 ? 0 : content.LastIndexOf('\n', index - 1) + 1;
        var lineEnd = content.IndexOf('\n', index);
        if (lineEnd < 0)
            lineEnd = content.Length;

        var lineNumber = content.AsSpan(0, lineStart).Count('\n') + 1;
        var line = content[lineStart..lineEnd];
        var trimmedStart = line.Length - line.TrimStart().Length;
        // The column is measured within the line after leading whitespace is trimmed, which
        // matches the trimmed line that is excerpted below.
        var column = index - lineStart - trimmedStart;
        line = line.Trim();

        if (line.Length > MaxLineLength)
        {
            // Centres the match in a 200-character window. Example: a 300-character line, column
            // 250, search length 10 gives 250-95=155, clamped to 100, so the excerpt covers
            // characters 100 to 299 with only a leading ellipsis.
            var start = Math.Clamp(column - ((MaxLineLength - searchText.Length) / 2), 0, line.Length - MaxLineLength);
            line = (start > 0 ? "…" : string.Empty) +
                line.Substring(start, MaxLineLength) +
                (start + MaxLineLength < line.Length ? "…" : string.Empty);
        }

        return new ScriptContentMatch(fullPath, lineNumber, line);
    }

    private static void AddMatch(List<ScriptContentMatch> matches, string fullPath, string content, string searchText)
    {
        var match = FindMatch(fullPath, content, searchText);
        if (match is not null)
            matches.Add(match);
    }

    private async Task<List<(string FullPath, string Content)>> LoadAsync(List<Script> scripts, CancellationToken cancellationToken)
    {
        // Each load creates a scope to resolve IPathService and disposes it when the load ends.
        using var scope = scopeFactory.CreateScope();
        var pathService = scope.ServiceProvider.GetRequiredService<IPathService>();
        var loaded = new List<(string, string)>(scripts.Count);

        foreach (var script in scripts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            loaded.Add((script.FullPath, await ReadContentAsync(pathService, script, cancellationToken).ConfigureAwait(false)));
        }

        return loaded;
    }

    private async Task<string> ReadContentAsync(IPathService pathService, Script script, CancellationToken cancellationToken)
    {
        // The file on disk is read only for scripts without a module or with UsesSourceModulePath.
        // Other scripts, missing files and failed reads fall back to script.Content.
        if (string.IsNullOrEmpty(script.Module) || script.UsesSourceModulePath)
        {
            try
            {
                var path = pathService.GetScriptPath(script);
                if (File.Exists(path))
                    return await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "Failed to read script {Script} for content search.", script.FullPath);
            }
        }

        // A null Content becomes an empty string, which gets cached, so that path is not loaded
        // again until Update or Remove.
        return script.Content ?? string.Empty;
    }
}
