using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;

namespace UniversalAutomation.Services;

/// <summary>
/// The repository's configuration: reads every configuration script in the order
/// SynchronizeAsync gives (at start, on file changes, after a model change), keeps the status
/// of each, and reads the configuration of modules queued for it. Reads run one at a time; a
/// read of a type supersedes the reads of it that are still waiting.
/// </summary>
[Service(typeof(IUniversalConfigurationService), ServiceLifetime.Singleton)]
public partial class UniversalConfigurationService : IUniversalConfigurationService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IConfigurationService _configService;
    private readonly IDatabase _database;
    private readonly IFileService _fileService;
    private readonly IRepositoryManifest _repositoryManifest;
    private readonly ILogger<UniversalConfigurationService> _logger;
    private readonly SemaphoreSlim _readLock = new(1, 1);
    private readonly ConcurrentDictionary<Type, long> _generations = new();
    private readonly ConcurrentDictionary<string, ConfigurationResult> _statuses = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentQueue<Module> _moduleQueue = new();

    public UniversalConfigurationService(IServiceProvider serviceProvider, IConfigurationService configService, IDatabase database, IFileService fileService, ILogger<UniversalConfigurationService> logger)
    {
        _serviceProvider = serviceProvider;
        _configService = configService;
        _database = database;
        _fileService = fileService;
        _repositoryManifest = serviceProvider.GetService<IRepositoryManifest>();
        _logger = logger;
    }

    public int QueueCount => _moduleQueue.Count;

    private IEnumerable<IConfigurationScript> Scripts => _serviceProvider.GetServices<IConfigurationScript>();

    public Task SyncAsync(bool initialSync = false, CancellationToken cancellationToken = default) => SyncAndGetStatusAsync(initialSync, cancellationToken);

    public async Task<IEnumerable<ConfigurationResult>> SyncAndGetStatusAsync(bool initialSync = false, CancellationToken cancellationToken = default)
    {
        var context = new SyncContext { InitialSync = initialSync, Statuses = new List<ConfigurationResult>() };
        using var runspace = _serviceProvider.GetRequiredService<IPowerShellSerializer<Tag>>().GetRunspace(GetRepositoryDirectory());
        context.Runspace = runspace;
        await SynchronizeAsync(false, context, cancellationToken);
        if (initialSync && FileSync is { } fileSync)
        {
            await CompleteDatabaseInitializationAsync(fileSync, context.Statuses, cancellationToken);
        }

        return context.Statuses;
    }

    /// <summary>
    /// Database mode, after the first read at start: a pending repository import ends (once every
    /// file was imported), the database counts as initialized, and the repository gets the
    /// database's state.
    /// </summary>
    private async Task CompleteDatabaseInitializationAsync(IConfigurationFileSync fileSync, ICollection<ConfigurationResult> statuses, CancellationToken cancellationToken)
    {
        var table = _database.GetTable<SystemSettings>();
        if (table.FirstOrDefault()?.RepositoryImportPending == true)
        {
            if (statuses.Any(m => !m.Success))
            {
                _logger.LogError("The repository import is not complete: some configuration failed to read. It is retried at the next start.");
                return;
            }

            await fileSync.CompleteRepositoryImportAsync(cancellationToken);
        }

        var settings = table.FirstOrDefault();
        if (settings is { DatabaseInitialized: false })
        {
            settings.DatabaseInitialized = true;
            await table.UpdateAsync(settings, nameof(SystemSettings.DatabaseInitialized));
        }

        _serviceProvider.GetService<IStartupStateService>()?.MarkDatabaseInitialized();
        await fileSync.SynchronizeAsync(cancellationToken);
    }

    /// <summary>
    /// Reads the configuration of T from every script that holds it.
    /// </summary>
    private async Task<ConfigurationResult> Read<T>(SyncContext syncContext, CancellationToken cancellationToken)
    {
        var result = new ConfigurationResult { Success = true, Type = typeof(T).Name };
        foreach (var script in Scripts.Where(m => m.Type == typeof(T)))
        {
            result = await ReadScriptAsync(script, syncContext, cancellationToken);
        }

        return result;
    }

    private async Task<ConfigurationResult> ReadScriptAsync(IConfigurationScript script, SyncContext syncContext, CancellationToken cancellationToken)
    {
        var generation = _generations.AddOrUpdate(script.Type, 1, (_, value) => value + 1);
        var context = new SyncContext
        {
            RootPath = syncContext.RootPath ?? GetRepositoryDirectory(),
            InitialSync = syncContext.InitialSync,
            Module = syncContext.Module,
            FileName = script.FileName,
            Runspace = syncContext.Runspace,
            Statuses = syncContext.Statuses,
            SkipMiddleware = syncContext.SkipMiddleware,
            CurrentCheck = () => _generations[script.Type] == generation && syncContext.IsCurrent
        };

        await _readLock.WaitAsync(cancellationToken);
        ConfigurationResult result;
        try
        {
            result = context.IsCurrent
                ? await script.ReadAsync(context, cancellationToken)
                : new ConfigurationResult { Success = true, Superseded = true };
        }
        finally
        {
            _readLock.Release();
        }

        result.Type ??= script.Type.Name;
        if (!result.Superseded)
        {
            _statuses[script.Type.Name] = result;
        }

        syncContext.Statuses?.Add(result);
        return result;
    }

    /// <summary>
    /// Endpoint changes are applied as each endpoint is read, so there is nothing to hold back.
    /// </summary>
    private IAsyncDisposable DeferEndpointChanges(ICollection<ConfigurationResult> statuses) => null;

    /// <summary>
    /// Runs the initialization script (Data:ConfigurationScript, relative to the repository), if
    /// one is set, before the configuration is read.
    /// </summary>
    public ConfigurationResult RunInitializationScript() => RunInitializationScript(GetRepositoryDirectory());

    private ConfigurationResult RunInitializationScript(string rootPath)
    {
        var script = _configService.GetSetting(ConfigurationSetting.ConfigurationScript);
        if (string.IsNullOrEmpty(script))
        {
            return ConfigurationResult.Successful;
        }

        var path = Path.IsPathRooted(script) ? script : Path.Combine(rootPath, script);
        using var shell = PowerShell.Create();
        shell.AddCommand("Set-Location").AddParameter("LiteralPath", rootPath).AddStatement().AddCommand(path);
        try
        {
            shell.Invoke();
        }
        catch (RuntimeException ex)
        {
            _logger.LogError(ex, "The initialization script {Script} failed.", path);
            return new ConfigurationResult { Success = false, Error = ex.Message, Type = "InitializationScript" };
        }

        var error = shell.Streams.Error.FirstOrDefault();
        return new ConfigurationResult { Success = error == null, Error = error?.ToString(), Type = "InitializationScript" };
    }

    /// <summary>
    /// Installs the modules the repository manifest requires and that are not installed yet.
    /// </summary>
    private async Task EnsureRequiredModulesInstalledAsync(RepositoryManifestInfo manifest, CancellationToken cancellationToken)
    {
        foreach (var module in manifest?.RequiredModules ?? new List<RequiredModuleSpecification>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var shell = PowerShell.Create();
            shell.AddCommand("Get-Module").AddParameter("ListAvailable").AddParameter("Name", module.Name);
            if (shell.Invoke().Count > 0)
            {
                continue;
            }

            shell.Commands.Clear();
            shell.AddCommand("Install-PSResource").AddParameter("Name", module.Name).AddParameter("TrustRepository").AddParameter("Scope", "CurrentUser");
            if (!string.IsNullOrEmpty(module.RequiredVersion ?? module.ModuleVersion))
            {
                shell.AddParameter("Version", module.RequiredVersion ?? module.ModuleVersion);
            }

            await Task.Run(() => shell.Invoke(), cancellationToken);
            foreach (var error in shell.Streams.Error)
            {
                _logger.LogError("Failed to install the required module {Module}: {Error}", module.Name, error);
            }
        }
    }

    /// <summary>
    /// Queues the root module (Data:Module, or the pinned deployment or manifest) for reading
    /// when it is installed.
    /// </summary>
    private Task DiscoverRootModuleAsync(string rootModule, string version)
    {
        using var shell = PowerShell.Create();
        shell.AddCommand("Get-Module").AddParameter("ListAvailable").AddParameter("Name", rootModule);
        var module = shell.Invoke<PSModuleInfo>()
            .Where(m => string.IsNullOrEmpty(version) || m.Version.ToString() == version)
            .OrderByDescending(m => m.Version)
            .FirstOrDefault();
        if (module == null)
        {
            _logger.LogWarning("The root module {Module} {Version} is not installed.", rootModule, version);
            return Task.CompletedTask;
        }

        QueueModuleSync(new Module { Name = module.Name, Version = module.Version.ToString(), Path = module.ModuleBase });
        return Task.CompletedTask;
    }

    public void QueueModuleSync(Module module) => _moduleQueue.Enqueue(module);

    private async Task ProcessModuleQueue(SyncContext syncContext, CancellationToken cancellationToken = default)
    {
        while (_moduleQueue.TryDequeue(out var module))
        {
            await SyncAsync(module, syncContext.InitialSync, cancellationToken);
        }
    }

    /// <summary>
    /// Reads the configuration a module carries in its own .universal folder.
    /// </summary>
    public async Task SyncAsync(Module module, bool initial = false, CancellationToken cancellationToken = default)
    {
        var rootPath = Directory.Exists(module.Path) ? module.Path : Path.GetDirectoryName(module.Path);
        var context = new SyncContext { Module = module, RootPath = rootPath, InitialSync = initial, Statuses = new List<ConfigurationResult>() };
        using var runspace = _serviceProvider.GetRequiredService<IPowerShellSerializer<Tag>>().GetRunspace(rootPath);
        context.Runspace = runspace;
        await SynchronizeAsync(true, context, cancellationToken);
    }

    public async Task SyncAsync<T>(CancellationToken cancellationToken = default) where T : IModel
    {
        await Read<T>(new SyncContext(), cancellationToken);
    }

    public async Task SyncAsync(string type, CancellationToken cancellationToken = default)
    {
        foreach (var script in Scripts.Where(m => m.Type.Name.Equals(type, StringComparison.OrdinalIgnoreCase) || m.Type.FullName == type))
        {
            await ReadScriptAsync(script, new SyncContext(), cancellationToken);
        }
    }

    public Task ReadAsync(string configurationFile) => ProcessFile(configurationFile);

    public Task ProcessFile(string fileName, CancellationToken cancellationToken = default) => ProcessFilesAsync(new[] { fileName }, cancellationToken);

    public Task ProcessFilesAsync(IEnumerable<string> fileNames, CancellationToken cancellationToken = default, bool refreshFolders = true)
        => ProcessFilesAndGetStatusAsync(fileNames, cancellationToken, refreshFolders);

    /// <summary>
    /// Reads the scripts that the files (paths relative to the repository) belong to.
    /// </summary>
    public async Task<IEnumerable<ConfigurationResult>> ProcessFilesAndGetStatusAsync(IEnumerable<string> fileNames, CancellationToken cancellationToken = default, bool refreshFolders = true)
    {
        var relativePaths = fileNames.Select(m => Path.IsPathRooted(m) ? GetRepositoryRelativePath(m) : m.Replace('/', Path.DirectorySeparatorChar)).ToArray();
        var results = new List<ConfigurationResult>();
        foreach (var script in Scripts.Where(s => relativePaths.Any(s.ShouldRead)).GroupBy(m => m.Type).Select(m => m.First()))
        {
            results.Add(await ReadScriptAsync(script, new SyncContext { Statuses = new List<ConfigurationResult>() }, cancellationToken));
        }

        return results;
    }

    public async Task ExecuteChangeAsync<T>(T oldValue, T newValue, Identity identity, Func<CancellationToken, Task> mutation, CancellationToken cancellationToken = default) where T : class, IModel
    {
        await _readLock.WaitAsync(cancellationToken);
        try
        {
            using var pause = _serviceProvider.GetService<IConfigurationSystemWatcher>()?.Pause();
            await mutation(cancellationToken);
        }
        finally
        {
            _readLock.Release();
        }
    }

    public Task<ConfigurationResult> WriteAndSyncAsync<T>(T item, Identity identity) where T : IModel => WriteAndSyncAsync(item, identity, default);

    /// <summary>
    /// Writes the item into its configuration file and reads the file back.
    /// </summary>
    public async Task<ConfigurationResult> WriteAndSyncAsync<T>(T item, Identity identity, T previousValue) where T : IModel
    {
        var script = GetScript(typeof(T));
        using (_serviceProvider.GetService<IConfigurationSystemWatcher>()?.Pause())
        {
            await script.WriteAsync(item, identity);
        }

        return await ReadScriptAsync(script, new SyncContext(), default);
    }

    public async Task RemoveAndSyncAsync<T>(T item, Identity identity) where T : IModel
    {
        var script = GetScript(typeof(T));
        using (_serviceProvider.GetService<IConfigurationSystemWatcher>()?.Pause())
        {
            await script.RemoveAsync(item, identity);
        }

        await ReadScriptAsync(script, new SyncContext(), default);
    }

    private IConfigurationScript GetScript(Type type) => Scripts.FirstOrDefault(m => m.Type == type)
        ?? throw new InvalidOperationException($"No configuration file holds {type.Name}.");

    public Task ShutdownAsync(CancellationToken cancellationToken = default)
    {
        _moduleQueue.Clear();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Empties the tables of every configuration script.
    /// </summary>
    public async Task Reset(CancellationToken cancellationToken = default)
    {
        foreach (var script in Scripts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (script.GetType().GetMethod("ResetAsync", Type.EmptyTypes)?.Invoke(script, null) is Task reset)
            {
                await reset;
            }
        }

        _statuses.Clear();
    }

    public IEnumerable<ConfigurationResource> GetResourceTypes()
    {
        return Scripts.Where(m => !string.IsNullOrEmpty(m.FileName))
            .Select(m => new ConfigurationResource(m.FileName, m.Type, m.CommandName, m.Description))
            .ToArray();
    }

    public Task<IEnumerable<IModel>> GetResourceAsync(string type, string filter)
    {
        var script = Scripts.FirstOrDefault(m => m.Type.FullName == type || m.Type.Name.Equals(type, StringComparison.OrdinalIgnoreCase));
        return Task.FromResult(script?.GetExistingModels(filter) ?? Enumerable.Empty<IModel>());
    }

    public ConfigurationResult GetStatus(string type) => _statuses.TryGetValue(type, out var status) ? status : null;

    public IEnumerable<ConfigurationResult> GetStatus() => _statuses.Values.ToArray();

    private string GetRepositoryDirectory() => Path.GetFullPath(_configService.RepositoryDirectory).TrimEnd(Path.DirectorySeparatorChar);

    private string GetRepositoryRelativePath(string fullPath) => Path.GetRelativePath(GetRepositoryDirectory(), fullPath);

    /// <summary>
    /// A path of the repository (relative, or rooted inside it); paths, or root paths, that leave it are refused.
    /// </summary>
    private string ResolveRepositoryPath(string path, string rootPath = null)
    {
        var root = rootPath == null ? GetRepositoryDirectory() : ResolveRepositoryPath(rootPath);
        var full = Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(root, path.TrimStart('/', '\\')));
        if (!full.Equals(root, StringComparison.Ordinal) && !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException($"The path '{path}' is outside of the repository.");
        }

        return full;
    }

    private IConfigurationFileSync FileSync => _serviceProvider.GetService<IConfigurationFileSync>() is { Enabled: true } sync ? sync : null;

    /// <summary>
    /// Reads the configuration a changed file belongs to.
    /// </summary>
    private Task ChangedAsync(string fullPath) => ProcessFile(GetRepositoryRelativePath(fullPath));

    public IEnumerable<string> GetConfigurationFiles()
    {
        var folder = Path.Combine(GetRepositoryDirectory(), ".universal");
        return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.ps1").Select(Path.GetFileName).ToArray() : Array.Empty<string>();
    }

    public async Task<string> GetConfigurationFileContentAsync(string file)
    {
        var path = ResolveRepositoryPath(Path.Combine(".universal", file));
        return File.Exists(path) ? await File.ReadAllTextAsync(path) : string.Empty;
    }

    public async Task WriteConfigurationFileAsync(string file, string content)
    {
        var path = ResolveRepositoryPath(Path.Combine(".universal", file));
        using (_serviceProvider.GetService<IConfigurationSystemWatcher>()?.Pause())
        {
            await content.WriteToFileAsync(path);
        }

        await ChangedAsync(path);
    }

    public IEnumerable<FileSystemItem> ListItems(string path, bool allowAbsolutePath = false)
    {
        var directory = allowAbsolutePath && Path.IsPathRooted(path) ? path : ResolveRepositoryPath(path ?? string.Empty);
        if (!Directory.Exists(directory))
        {
            return Array.Empty<FileSystemItem>();
        }

        return Directory.EnumerateFileSystemEntries(directory).OrderBy(m => m, StringComparer.OrdinalIgnoreCase).Select(ToItem).ToArray();
    }

    private FileSystemItem ToItem(string fullPath) => new()
    {
        IsLeaf = File.Exists(fullPath),
        Name = Path.GetFileName(fullPath),
        FullName = fullPath.StartsWith(GetRepositoryDirectory(), StringComparison.Ordinal) ? GetRepositoryRelativePath(fullPath) : fullPath
    };

    public IEnumerable<FileSystemItem> SearchFileSystemItems(string searchTerm, string path = "", bool allowAbsolutePath = false, int maxResults = 100)
    {
        var directory = allowAbsolutePath && Path.IsPathRooted(path) ? path : ResolveRepositoryPath(path ?? string.Empty);
        if (!Directory.Exists(directory))
        {
            return Array.Empty<FileSystemItem>();
        }

        return Directory.EnumerateFileSystemEntries(directory, "*", SearchOption.AllDirectories)
            .Where(m => Path.GetFileName(m).Contains(searchTerm ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            .Take(maxResults).Select(ToItem).ToArray();
    }

    public IEnumerable<FileContentSearchResult> SearchFileContents(string searchTerm, string path = "", bool allowAbsolutePath = false, int maxResults = 100)
    {
        var directory = allowAbsolutePath && Path.IsPathRooted(path) ? path : ResolveRepositoryPath(path ?? string.Empty);
        if (string.IsNullOrEmpty(searchTerm) || !Directory.Exists(directory))
        {
            return Array.Empty<FileContentSearchResult>();
        }

        return Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
            .Where(m => !m.Contains(Path.DirectorySeparatorChar + ".git" + Path.DirectorySeparatorChar))
            .SelectMany(file => File.ReadLines(file).Select((line, index) => (file, line, index)))
            .Where(m => m.line.Contains(searchTerm, StringComparison.OrdinalIgnoreCase))
            .Take(maxResults)
            .Select(m => new FileContentSearchResult { Path = ToItem(m.file).FullName, LineNumber = m.index + 1, Line = m.line })
            .ToArray();
    }

    public async Task<FileSystemItem> GetFileContentAsync(string path)
    {
        var fullPath = ResolveRepositoryPath(path);
        var item = ToItem(fullPath);
        // A missing file reads with no content and no ETag, as a file that is still to be created.
        if (!File.Exists(fullPath))
        {
            return item;
        }

        item.Content = await File.ReadAllTextAsync(fullPath);
        item.ETag = ConfigurationChangeHash.ComputeETag(item.Content);
        return item;
    }

    public Task SetFileContentAsync(string path, string username, FileSystemItem item) => SetFileContentAsync(path, username, item, null, true);

    public Task<string> SetFileContentAsync(string path, string username, FileSystemItem item, string expectedETag) => SetFileContentAsync(path, username, item, expectedETag, false);

    /// <summary>
    /// Saves the text of a file and reads the configuration it belongs to. With an expected
    /// ETag, a file changed meanwhile is not written and null is returned.
    /// </summary>
    public async Task<string> SetFileContentAsync(string path, string username, FileSystemItem item, string expectedETag, bool allowCreate)
    {
        var fullPath = ResolveRepositoryPath(path);
        var exists = File.Exists(fullPath);
        if (!exists && !allowCreate && expectedETag != null)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(expectedETag) && exists && expectedETag != "*" &&
            ConfigurationChangeHash.ComputeETag(await File.ReadAllTextAsync(fullPath)) != expectedETag)
        {
            return null;
        }

        var content = item.Content ?? string.Empty;
        if (FileSync is { } sync)
        {
            return await sync.SaveTextAsync(fullPath, content, expectedETag);
        }

        using (_serviceProvider.GetService<IConfigurationSystemWatcher>()?.Pause())
        {
            await _fileService.WriteAllTextAsync(fullPath, content);
        }

        await ChangedAsync(fullPath);
        return ConfigurationChangeHash.ComputeETag(content);
    }

    public async Task<Stream> DownloadFileSystemItemsAsync(IReadOnlyCollection<string> paths, string rootPath = null, CancellationToken cancellationToken = default)
    {
        var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach (var fullPath in paths.Select(m => ResolveRepositoryPath(m, rootPath)))
            {
                var files = Directory.Exists(fullPath) ? Directory.GetFiles(fullPath, "*", SearchOption.AllDirectories) : new[] { fullPath };
                foreach (var file in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await archive.CreateEntryFromFileAsync(file, Path.GetRelativePath(Path.GetDirectoryName(fullPath), file), cancellationToken);
                }
            }
        }

        stream.Position = 0;
        return stream;
    }

    public string NewFileSystemItem(FileSystemItem item, string username) => NewFileSystemItemAsync(item, username).GetAwaiter().GetResult();

    public async Task<string> NewFileSystemItemAsync(FileSystemItem item, string username, string rootPath = null)
    {
        var fullPath = ResolveRepositoryPath(item.FullName, rootPath);
        if (File.Exists(fullPath) || Directory.Exists(fullPath))
        {
            throw new ArgumentException($"'{item.FullName}' already exists.");
        }

        if (!item.IsLeaf)
        {
            Directory.CreateDirectory(fullPath);
            return null;
        }

        if (FileSync is { } sync)
        {
            await sync.WriteAsync(fullPath, Array.Empty<byte>(), false);
        }
        else
        {
            await _fileService.WriteAllTextAsync(fullPath, item.Content ?? string.Empty);
            await ChangedAsync(fullPath);
        }

        return ConfigurationChangeHash.ComputeETag(item.Content ?? string.Empty);
    }

    public async Task MoveFileSystemItemAsync(ConfigurationMoveRequest request, string username, string rootPath = null)
    {
        await TransferAsync(request, rootPath, false);
    }

    public void CopyFileSystemItem(ConfigurationMoveRequest request, string username) => TransferAsync(request, null, true).GetAwaiter().GetResult();

    public Task CopyFileSystemItemAsync(ConfigurationMoveRequest request, string username, string rootPath = null) => TransferAsync(request, rootPath, true);

    private async Task TransferAsync(ConfigurationMoveRequest request, string rootPath, bool copy)
    {
        ArgumentNullException.ThrowIfNull(request);
        var source = ResolveRepositoryPath(request.SourcePath ?? throw new ArgumentException(nameof(request.SourcePath)), rootPath);
        var destination = ResolveRepositoryPath(request.DestinationPath ?? throw new ArgumentException(nameof(request.DestinationPath)), rootPath);
        if (source.Equals(destination, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Source and destination paths must be different.");
        }

        if (FileSync is { } sync)
        {
            await sync.MoveAsync(source, destination, request.Overwrite, copy);
            return;
        }

        if (Directory.Exists(source))
        {
            if (copy) _fileService.CopyDirectory(source, destination, request.Overwrite);
            else _fileService.MoveDirectory(source, destination, request.Overwrite);
        }
        else if (File.Exists(source))
        {
            if (copy) _fileService.CopyFile(source, destination, request.Overwrite);
            else _fileService.MoveFile(source, destination, request.Overwrite);
        }
        else
        {
            throw new ArgumentException(nameof(request.SourcePath));
        }

        await ProcessFilesAsync(copy ? new[] { destination } : new[] { source, destination });
    }

    public async Task WriteFileSystemItemAsync(string path, string username, Stream content, bool overwrite = false)
    {
        var fullPath = ResolveRepositoryPath(path);
        if (FileSync is { } sync)
        {
            using var buffer = new MemoryStream();
            await content.CopyToAsync(buffer);
            await sync.WriteAsync(fullPath, buffer.ToArray(), overwrite);
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
        await using (var file = new FileStream(fullPath, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write))
        {
            await content.CopyToAsync(file);
        }

        await ChangedAsync(fullPath);
    }

    public void DeleteFileSystemItem(string path, string username) => DeleteFileSystemItemAsync(path, username).GetAwaiter().GetResult();

    public async Task DeleteFileSystemItemAsync(string path, string username, string rootPath = null)
    {
        var fullPath = ResolveRepositoryPath(path, rootPath);
        if (fullPath == GetRepositoryDirectory())
        {
            throw new IOException("The repository folder cannot be deleted.");
        }

        if (FileSync is { } sync)
        {
            await sync.DeleteAsync(fullPath);
            return;
        }

        if (Directory.Exists(fullPath))
        {
            Directory.Delete(fullPath, true);
        }
        else if (File.Exists(fullPath))
        {
            await _fileService.DeleteFileAsync(fullPath);
        }
        else
        {
            throw new ArgumentException(nameof(path));
        }

        await ChangedAsync(fullPath);
    }
}
