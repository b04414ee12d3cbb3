using System.IO.Compression;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using UniversalAutomation;

namespace PowerShellUniversal.Services;

/// <summary>
/// The server cache ($Cache:, Get/Set-PSUCache) as the admin console lists and edits it: the
/// string entries of the server's memory cache, where the job callback and the module's calls put
/// them. A key with * or ? is a wildcard pattern (case-insensitive).
/// </summary>
[Service(typeof(ICacheService), ServiceLifetime.Singleton)]
public class CacheService(IMemoryCache cache) : ICacheService
{
    public Task<IEnumerable<CacheItem>> GetCacheDataAsync(CacheItem cacheItem, bool includeValue) =>
        Task.FromResult<IEnumerable<CacheItem>>(Keys(cacheItem?.Key).Select(key => Item(key, includeValue)).Where(item => item != null).ToArray());

    public Task<CacheItemPage> GetCacheDataPageAsync(CacheItemPageRequest request)
    {
        var keys = Keys(request.CacheItem?.Key).ToArray();
        var page = keys.Skip(request.Skip).Take(request.Take > 0 ? request.Take : keys.Length).Select(key => Item(key, request.IncludeValue)).Where(item => item != null);
        return Task.FromResult(new CacheItemPage(page, request.Take, request.Skip, keys.Length));
    }

    public void SetCacheData(CacheItem request)
    {
        var options = new MemoryCacheEntryOptions();
        if (!string.IsNullOrEmpty(request.SlidingExpiration))
            options.SlidingExpiration = TimeSpan.Parse(request.SlidingExpiration);
        else if (!string.IsNullOrEmpty(request.AbsoluteExpiration))
            options.AbsoluteExpiration = DateTimeOffset.Parse(request.AbsoluteExpiration);
        else if (!string.IsNullOrEmpty(request.AbsoluteExpirationRelativeToNow))
            options.AbsoluteExpirationRelativeToNow = TimeSpan.Parse(request.AbsoluteExpirationRelativeToNow);
        cache.Set(request.Key, request.Value, options);
    }

    public void RemoveCacheData(CacheItem key) => cache.Remove(key.Key);

    public CacheItem GetCacheData(CacheItem key) => Item(key.Key, true) ?? new CacheItem { Key = key.Key };

    public Task<BoolRequest> ClearCache(StringRequest securityContextId)
    {
        foreach (var key in Keys(null).ToArray())
            cache.Remove(key);
        return Task.FromResult(new BoolRequest(true));
    }

    private IEnumerable<string> Keys(string pattern)
    {
        var keys = cache.GetKeys<string>();
        if (!string.IsNullOrEmpty(pattern))
        {
            var regex = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
            keys = keys.Where(key => regex.IsMatch(key));
        }
        return keys.Where(key => cache.TryGetValue(key, out var value) && value is string).OrderBy(key => key, StringComparer.OrdinalIgnoreCase);
    }

    private CacheItem Item(string key, bool includeValue) => key != null && cache.TryGetValue(key, out string value)
        ? new CacheItem { Key = key, Value = includeValue ? value : null, Size = value?.Length ?? 0 }
        : null;
}

/// <summary>The page size the console keeps for each identity, in the identity's settings.</summary>
[Service(typeof(IUserSettingsService), ServiceLifetime.Transient, RequiresDatabase = true)]
public class UserSettingsService(IDatabase database, IIdentityService identities) : IUserSettingsService
{
    public async Task PageSizeChangedAsync(string identityName, int pageSize)
    {
        if (database.GetTable<Identity>().GetByName(identityName) is { } identity)
            await identities.UpdateIdentitySettingsAsync(identity.Id, settings => settings.PageSize = pageSize);
    }
}

/// <summary>
/// What the portal lists: scripts, API documents, portal pages and tags, with the link that opens
/// each. A tag filter keeps one kind, a search matches title or description, and given roles keep
/// the resources that name none or one of them.
/// </summary>
[Service(typeof(IPortalResourceService), ServiceLifetime.Transient, RequiresDatabase = true)]
public class PortalResourceService(IDatabase database) : IPortalResourceService
{
    public IEnumerable<PortalResource> GetResources(string tag, string search, List<string> roles) =>
        GetResources(search).Where(resource => (tag == null || string.Equals(resource.Tag, tag, StringComparison.OrdinalIgnoreCase))
            && (roles == null || resource.Roles?.Any() != true || resource.Roles.Any(role => roles.Contains(role, StringComparer.OrdinalIgnoreCase))));

    public IEnumerable<PortalResource> GetResources(string search = null)
    {
        var resources = database.Get<Script>().ToArray().Select(script => new PortalResource
        {
            Title = script.Name, Description = script.Description, Link = "./portal/scripts/" + script.FullPath, Icon = script.Icon,
            Tag = "Script", NewWindow = script.PortalOpenInNewWindow, Roles = script.Role, Tags = script.Tags
        })
        .Concat(database.Get<EndpointDocumentation>().ToArray().Select(document => new PortalResource
        {
            Title = document.Name, Description = document.Description, Tag = "API", Roles = document.Role
        }))
        .Concat(database.Get<PortalPage>().ToArray().Select(page => new PortalResource
        {
            Title = page.Name, Description = page.Description, Tag = "PortalPage", Roles = page.Role, Tags = page.Tags
        }))
        .Concat(database.Get<Tag>().ToArray().Select(item => new PortalResource
        {
            Title = item.Name, Description = item.Description, Tag = "Tag", Icon = item.Icon
        }));
        return string.IsNullOrWhiteSpace(search) ? resources : resources.Where(resource =>
            resource.Title?.Contains(search, StringComparison.OrdinalIgnoreCase) == true || resource.Description?.Contains(search, StringComparison.OrdinalIgnoreCase) == true);
    }
}

/// <summary>
/// The system log's files: every file in the folder of the SystemLogPath setting (the daily files
/// of the rolling log), named without their folder; a name that leaves the folder is not found.
/// </summary>
[Service(typeof(ILogFileService), ServiceLifetime.Singleton)]
public class LogFileService(IConfiguration configuration) : ILogFileService
{
    private string Folder
    {
        get
        {
            var path = configuration["SystemLogPath"];
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PowerShellUniversal", "Logs", "System", "systemLog.txt");
            return Path.GetDirectoryName(Path.GetFullPath(Environment.ExpandEnvironmentVariables(path)));
        }
    }

    public IEnumerable<string> GetLogFiles() => Directory.Exists(Folder)
        ? Directory.GetFiles(Folder).Select(Path.GetFileName).OrderByDescending(name => name, StringComparer.OrdinalIgnoreCase).ToArray()
        : [];

    public string GetLogText(string logFile)
    {
        using var reader = new StreamReader(OpenLogFile(logFile));
        return reader.ReadToEnd();
    }

    public Stream OpenLogFile(string logFile)
    {
        if (string.IsNullOrEmpty(logFile) || Path.GetFileName(logFile) != logFile || !File.Exists(Path.Combine(Folder, logFile)))
            throw new FileNotFoundException("No such log file.", logFile);
        // The log writer keeps today's file open.
        return new FileStream(Path.Combine(Folder, logFile), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    }

    public FileInfo GetLogsAsZip()
    {
        var zip = new FileInfo(Path.Combine(Path.GetTempPath(), $"logs-{Guid.NewGuid():N}.zip"));
        using var archive = ZipFile.Open(zip.FullName, ZipArchiveMode.Create);
        foreach (var name in GetLogFiles())
        {
            using var source = OpenLogFile(name);
            using var target = archive.CreateEntry(name).Open();
            source.CopyTo(target);
        }
        return zip;
    }
}
