/*
 * Keeps the single settings record and carries each change through to the rest of the server:
 * Hangfire recurring jobs, endpoints, the security proxy, app tokens, logging, and the script and
 * endpoint files on disk. Each public create or update call runs inside the configuration file
 * sync write when sync is enabled, then waits on a static semaphore before the core logic runs.
 * The update path reads the stored record before writing the new one, compares the two, and runs
 * side effects only for the fields that changed. Deletion is refused, and reads return the stored
 * row.
 */
using Cronos;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Security;
using PowerShellUniversal.Utilities;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;
using JobStorage = Hangfire.JobStorage;

namespace PowerShellUniversal.Configuration;

[Service(typeof(IModelService<Settings>), ServiceLifetime.Transient)]
[Service(typeof(ISettingsService), ServiceLifetime.Transient, true)]
[Service(typeof(ISettingsMutationService), ServiceLifetime.Transient, false)]
[Authorize]
public class SettingsService : ISettingsService, IModelService<Settings>, ISettingsMutationService
{
    /// <summary>
    /// Static, so it is shared by every transient instance and allows one settings mutation at a
    /// time per process. SemaphoreSlim is not reentrant, so code that already holds it must call
    /// the Core methods directly and never the Serialized wrappers.
    /// </summary>
    private static readonly SemaphoreSlim MutationLock = new(1, 1);
    private IDatabase _database;
    private IPowerShellSerializer _powerShellSerializer;
    private IConfigurationSystemWatcher _watcher;
    private IEndpointDocService _endpointDocService;
    private INodeNameService _nodeNameService;
    private ILogger<SettingsService> _logger;
    private IServiceProvider _serviceProvider;
    private JobStorage _jobStorage;
    private IUniversalEndpointDataSource _endpointDataSource;

    public SettingsService(IDatabase database, IPowerShellSerializer serializer, IConfigurationSystemWatcher watcher, IEndpointDocService endpointDocService, INodeNameService nodeNameService, ILogger<SettingsService> logger
    , IServiceProvider serviceProvider, Hangfire.JobStorage jobStorage, IUniversalEndpointDataSource endpointDataSource)
    {
        _database = database;
        _powerShellSerializer = serializer;   
        _watcher = watcher;
        _endpointDocService = endpointDocService;
        _nodeNameService = nodeNameService;
        _logger = logger;
        _serviceProvider = serviceProvider;
        _jobStorage = jobStorage;
        _endpointDataSource = endpointDataSource;
    }

    /// <summary>
    /// Builds a new manager on each call, bound to the injected job storage.
    /// </summary>
    private RecurringJobManager CreateRecurringJobManager()
    {
        return new RecurringJobManager(_jobStorage);
    }


    [Permission("settings", "create")]
    public Task<Settings> CreateAsync(ModelOperationContext<Settings> context)
    {
        // The sync service is resolved on every call. When it is enabled, the serialized work runs
        // inside ExecuteWriteAsync, so the sync write is entered before MutationLock is taken.
        var sync = _serviceProvider.GetRequiredService<IConfigurationFileSync>();
        return sync.Enabled
            ? sync.ExecuteWriteAsync(() => CreateSerializedAsync(context))
            : CreateSerializedAsync(context);
    }

    private async Task<Settings> CreateSerializedAsync(ModelOperationContext<Settings> context)
    {
        await MutationLock.WaitAsync();
        try
        {
            return await CreateCoreAsync(context);
        }
        finally
        {
            MutationLock.Release();
        }
    }

    /// <summary>
    /// If a settings row already exists, that row is returned and context.Item is not inserted; in
    /// that case only the cache duration check applies to it. The encoding check and the insert
    /// happen only when the table is empty.
    /// </summary>
    private async Task<Settings> CreateCoreAsync(ModelOperationContext<Settings> context)
    {
        ValidateAppTokenCacheDuration(context.Item);

        var jobManager = CreateRecurringJobManager();

        Settings item;

        if (_database.GetTable<Settings>().Exists())
            item = _database.GetTable<Settings>().First();
        else
        {
            await _serviceProvider.GetRequiredService<IConfigurationFileSync>()
                .ValidateEncodingAsync(context.Item.FileEncoding);
            item = await _database.InsertAsync(context.Item);
        }

        // AddOrUpdate is keyed by the id "groom", so calling it again replaces the schedule
        // instead of adding a second job.
        jobManager.AddOrUpdate<IGroomService>("groom", x => x.Groom(), item.GroomInterval.ToCron());

        // Remove old/move jobs
        var moduleName = "ModuleRefresh." + _nodeNameService.GetNodeName();
        // Removes this node's "ModuleRefresh.<node name>" recurring job if it is present; nothing
        // here schedules it again.
        jobManager.RemoveIfExists(moduleName);

        _endpointDocService.CacheDocs();

        // A fresh Settings stands in as the previous value, so logging is reconfigured only when
        // the item's LogLevel differs from the default LogLevel of a new Settings.
        UpdateSystemLogging(item, new Settings());
        
        if (context.Serialize)
            await _powerShellSerializer.SerializeToFileAsync<Settings>();

        return item;
    }


    [Permission("settings", "update")]
    public Task<Settings> UpdateAsync(ModelOperationContext<Settings> context)
    {
        var sync = _serviceProvider.GetRequiredService<IConfigurationFileSync>();
        return sync.Enabled
            ? sync.ExecuteWriteAsync(() => UpdateSerializedAsync(context))
            : UpdateSerializedAsync(context);
    }

    private async Task<Settings> UpdateSerializedAsync(ModelOperationContext<Settings> context)
    {
        await MutationLock.WaitAsync();
        try
        {
            return await UpdateCoreAsync(context);
        }
        finally
        {
            MutationLock.Release();
        }
    }

    /// <summary>
    /// A callback-based update: the current record is read and passed to prepareAsync while
    /// MutationLock is held, so the read-modify-write cannot interleave with another settings
    /// mutation in this process.
    /// </summary>
    Task<Settings> ISettingsMutationService.UpdateAsync(Func<Settings, CancellationToken, Task<Settings>> prepareAsync, CancellationToken cancellationToken)
    {
        var sync = _serviceProvider.GetRequiredService<IConfigurationFileSync>();
        return sync.Enabled
            ? sync.ExecuteWriteAsync(() => UpdatePreparedAsync(prepareAsync, cancellationToken), cancellationToken)
            : UpdatePreparedAsync(prepareAsync, cancellationToken);
    }

    private async Task<Settings> UpdatePreparedAsync(Func<Settings, CancellationToken, Task<Settings>> prepareAsync, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(prepareAsync);
        await MutationLock.WaitAsync(cancellationToken);
        try
        {
            // When no row exists, the callback receives a new Settings instead of null.
            var current = _database.Get<Settings>().FirstOrDefault() ?? new Settings();
            var updated = await prepareAsync(current, cancellationToken);
            // A null result throws. Cancellation is checked once after the callback and before any
            // write; the Core methods below do not receive the token.
            ArgumentNullException.ThrowIfNull(updated);
            cancellationToken.ThrowIfCancellationRequested();
            // A record whose Id is 0 has no stored row yet, so it takes the create path, which
            // inserts it only if the table is still empty. Any other Id takes the update path.
            if (updated.Id == 0)
                return await CreateCoreAsync(new(updated));
            return await UpdateCoreAsync(new(updated));
        }
        finally
        {
            MutationLock.Release();
        }
    }

    /// <summary>
    /// The watcher stays paused until the scope is disposed at the end of the method, so file moves
    /// and serialization done here happen while it is paused. EnableAsync runs only if every step
    /// before it succeeds.
    /// </summary>
    private async Task<Settings> UpdateCoreAsync(ModelOperationContext<Settings> context)
    {
        ValidateAppTokenCacheDuration(context.Item);

        using var scope = _watcher.Pause();
        
        var settings = await _database.GetTable<Settings>().GetAsync();
        // The previous record is captured before the write so later steps can compare old and new
        // values. First throws when the table is empty, so an update requires an existing row.
        var previousSettings = settings.First();
        var updatedSettings = context.Item;

        // The encoding is validated before the database write, so a rejected encoding leaves the
        // stored record unchanged.
        await _serviceProvider.GetRequiredService<IConfigurationFileSync>().ValidateEncodingAsync(updatedSettings.FileEncoding);
        await _database.UpdateAsync(updatedSettings);

        // The app token service is reloaded only when the cache duration or the enhanced security
        // flag differs from the stored value.
        if (updatedSettings.AppTokenCacheDurationSeconds != previousSettings.AppTokenCacheDurationSeconds
            || updatedSettings.EnhancedAppTokenSecurity != previousSettings.EnhancedAppTokenSecurity)
            _serviceProvider.GetRequiredService<IAppTokenService>().Load();

        // These steps run after the database write and in this order. An exception in one of them
        // skips the ones after it, but the record is already saved.
        await UpdateApiEnvironments(updatedSettings, previousSettings);
        await UpdateSecurityEnvironment(updatedSettings, previousSettings);
        await UpdateJobRunId(updatedSettings, previousSettings);
        UpdateJobs(updatedSettings, previousSettings);
        // Replaces context.Item.ScriptBaseFolder with its normalized form. This happens after the
        // database update above, and the returned object carries the normalized value.
        UpdateScriptBasePath(context, previousSettings);
        await UpdateEndpointBasePath(context, previousSettings);
        UpdateSystemLogging(updatedSettings, previousSettings);

        _endpointDocService.CacheDocs();

        var jobManager = CreateRecurringJobManager();

        // Registers groom with the current interval every time, after UpdateJobs has already
        // replaced it when the interval changed.
        jobManager.AddOrUpdate<IGroomService>("groom", x => x.Groom(), updatedSettings.GroomInterval.ToCron());

        await _watcher.EnableAsync();

        if (context.Serialize)
        {
            await _powerShellSerializer.SerializeToFileAsync<Settings>();
        }

        return updatedSettings;
    }

    /// <summary>
    /// Zero is accepted; only negative values throw.
    /// </summary>
    private static void ValidateAppTokenCacheDuration(Settings settings)
    {
        if (settings.AppTokenCacheDurationSeconds < 0)
            throw new ArgumentOutOfRangeException(nameof(settings.AppTokenCacheDurationSeconds), "App token cache duration must be a nonnegative number of seconds.");
    }

    private async Task UpdateJobRunId(Settings settings, Settings previousSettings)
    {
        // Runs only when JobRunId changes from false to true. Each job whose RunId is null gets
        // its own new Guid and is saved with a separate update.
        if (settings.JobRunId && !previousSettings.JobRunId)
        {
            _logger.LogInformation("Updating jobs with new RunId (if any)");

            var jobs = _database.Jobs.Where(m => m.RunId == null).ToList();

            foreach (var job in jobs)
            {
                job.RunId = Guid.NewGuid();
                await _database.UpdateAsync(job);
            }
        }
    }

    private async Task UpdateSecurityEnvironment(Settings settings, Settings previousSettings)
    {
        // The security proxy is restarted when either the default or the security environment
        // changes.
        if (settings.DefaultEnvironment != previousSettings.DefaultEnvironment || settings.SecurityEnvironment != previousSettings.SecurityEnvironment)
        {
            _logger.LogInformation("Updating security with new environment");

            await _serviceProvider.GetRequiredService<Universal.ISecurityProxy>().RestartAsync();
        }
    }
    
    private async Task UpdateApiEnvironments(Settings settings, Settings previousSettings)
    {
        // Every endpoint is saved again through the endpoint model service with Serialize set to
        // false, so no endpoint file is written per item. The data source is then notified once.
        if (settings.DefaultEnvironment != previousSettings.DefaultEnvironment
           || settings.ApiEnvironment != previousSettings.ApiEnvironment)
        {
            _logger.LogInformation("Updating endpoints with new environment");

            var apiService = _serviceProvider.GetRequiredService<IModelService<Endpoint>>();
            var endpoints = await _database.GetTable<Endpoint>().GetAsync();

            foreach (var endpoint in endpoints)
            {
                await apiService.UpdateAsync(new ModelOperationContext<Endpoint>(endpoint)
                {
                    Serialize = false
                });
            }

            _endpointDataSource.NotifyChange();
        }
    }

    private void UpdateJobs(Settings settings, Settings previousSettings)
    {
        var jobManager = CreateRecurringJobManager();
        
        // When the interval changes, the old groom job is removed and registered again with the
        // new cron expression.
        if (settings.GroomInterval != previousSettings.GroomInterval)
        {
            jobManager.RemoveIfExists("groom");
            jobManager.AddOrUpdate<IGroomService>("groom", x => x.Groom(), settings.GroomInterval.ToCron());
        }

        // Remove old/move jobs
        var moduleName = "ModuleRefresh." + _nodeNameService.GetNodeName();
        jobManager.RemoveIfExists(moduleName);
    }

    private void UpdateSystemLogging(Settings settings, Settings previousSettings)
    {
        if (settings.LogLevel != previousSettings.LogLevel)
            _serviceProvider.GetRequiredService<ILogConfigService>().Configure();
    }
    
    /// <summary>
    /// Moves script folders and files from the old base folder to the new one. For example, with
    /// old base "scripts" and new base "src", repo/scripts/a/b.ps1 becomes repo/src/a/b.ps1. Both
    /// bases are normalized before they are compared.
    /// </summary>
    private void UpdateScriptBasePath(ModelOperationContext<Settings> context, Settings previousSettings)
    {
        var configService = _serviceProvider.GetRequiredService<IConfigurationService>();
        var fileService = _serviceProvider.GetRequiredService<IFileService>();

        var repositoryPath = configService.RepositoryDirectory;

        var settings = context.Item;
        var oldBasePath = fileService.NormalizeBasePath(previousSettings.ScriptBaseFolder);
        settings.ScriptBaseFolder = fileService.NormalizeBasePath(settings.ScriptBaseFolder);

        // Returns when the normalized base is unchanged or when serialization is off. The
        // normalization above has still been applied.
        if (settings.ScriptBaseFolder == oldBasePath || !context.Serialize)
            return;

        _logger.LogDebug("Moving scripts to new folder");

        // A null base folder means the repository root itself.
        var newPath = settings.ScriptBaseFolder == null ? repositoryPath : System.IO.Path.Combine(repositoryPath, settings.ScriptBaseFolder);

        if (!System.IO.Directory.Exists(newPath))
            System.IO.Directory.CreateDirectory(newPath);

        // Folders are sorted by path length so parents move before their children. A child that
        // has already moved with its parent no longer exists at its old path, and the existence
        // check below skips it.
        var folders = _database.GetTable<Folder>()
            .Where(m => m.Type == FolderType.Script)
            .ToArray()
            .OrderBy(m => m.Path?.Length ?? 0);

        foreach (var folder in folders)
        {
            var oldPath = GetItemPath(folder.Path, configService, fileService, oldBasePath);
            var newFolderPath = GetItemPath(folder.Path, configService, fileService, settings.ScriptBaseFolder);

            // A folder is moved only if the old directory exists, the target does not, and the two
            // paths differ ignoring case.
            if (System.IO.Directory.Exists(oldPath)
                && newFolderPath != null
                && !string.Equals(oldPath, newFolderPath, StringComparison.OrdinalIgnoreCase)
                && !System.IO.Directory.Exists(newFolderPath))
            {
                _logger.LogDebug("Moving " + oldPath + " to " + newFolderPath);
                // Directory.Move needs the destination's parent directory to exist, so that parent
                // is created first.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(newFolderPath));
                System.IO.Directory.Move(oldPath, newFolderPath);
            }
        }

        var scripts = _database.Scripts.Get();

        foreach (var script in scripts)
        {
            var oldScriptPath = GetItemPath(script.FullPath, configService, fileService, oldBasePath);
            var newScriptPath = GetItemPath(script.FullPath, configService, fileService, settings.ScriptBaseFolder);

            if (oldScriptPath != null && newScriptPath != null)
            {
                // Uses the old file if it exists. Otherwise it uses the new path, which may
                // already hold the file after a folder move. If neither exists, nothing is done.
                var sourcePath = System.IO.File.Exists(oldScriptPath)
                    ? oldScriptPath
                    : System.IO.File.Exists(newScriptPath)
                        ? newScriptPath
                        : null;

                if (sourcePath != null)
                {
                    var newScriptFileInfo = new FileInfo(newScriptPath);
                    
                    if (newScriptFileInfo.Directory != null && !newScriptFileInfo.Directory.Exists)
                        newScriptFileInfo.Directory.Create();

                    if (!string.Equals(sourcePath, newScriptPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // Overwrites any file already at the target, then deletes the source
                        // directory if the move left it empty.
                        System.IO.File.Move(sourcePath, newScriptPath, true);
                        TryDeleteDirectoryIfEmpty(System.IO.Path.GetDirectoryName(sourcePath));
                    }
                }
            }
        }

        // A null old base was the repository root, and the root is never removed.
        if (oldBasePath == null)
            return;

        var oldPhysicalBasePath = System.IO.Path.Combine(repositoryPath, oldBasePath);

        if (oldPhysicalBasePath != repositoryPath && System.IO.Directory.Exists(oldPhysicalBasePath))
        {
            // Counts files at any depth. Directories that contain only empty subdirectories count
            // as empty, and the recursive delete removes them.
            var hasEntries = System.IO.Directory.GetFiles(oldPhysicalBasePath, "*", new System.IO.EnumerationOptions { RecurseSubdirectories = true }).Any();

            if (!hasEntries)
                System.IO.Directory.Delete(oldPhysicalBasePath, true);
        }
    }
        
    /// <summary>
    /// Moves endpoint files when ApiBaseFolder changes. The raw values are compared without
    /// normalization. A null folder resolves item paths under ".universal", while the target
    /// directory created just below is the repository root.
    /// </summary>
    private async Task UpdateEndpointBasePath(ModelOperationContext<Settings> context, Settings previousSettings)
    {
        var settings = context.Item;
        var configService = _serviceProvider.GetRequiredService<IConfigurationService>();
        var fileService = _serviceProvider.GetRequiredService<IFileService>();

        var repositoryPath = configService.RepositoryDirectory;

        if (settings.ApiBaseFolder == previousSettings.ApiBaseFolder || !context.Serialize)
            return;

        var newPath = settings.ApiBaseFolder == null ? repositoryPath : System.IO.Path.Combine(repositoryPath, settings.ApiBaseFolder);

        if (!System.IO.Directory.Exists(newPath))
            System.IO.Directory.CreateDirectory(newPath);

        var endpoints = await _database.GetTable<Endpoint>().GetAsync();
        var updatedEndpoints = new List<Endpoint>();

        foreach (var endpoint in endpoints)
        {
            if (endpoint.Path == null)
                continue;

            // Leading slashes are trimmed so the path combines as relative; for example,
            // "/users/get" becomes "users/get" under the base folder.
            var relativePath = endpoint.Path.TrimStart('/').TrimStart('\\');
            var oldPath = GetItemPath(relativePath, configService, fileService, previousSettings.ApiBaseFolder ?? ".universal");
            var newEndpointPath = GetItemPath(relativePath, configService, fileService, settings.ApiBaseFolder ?? ".universal");

            if (oldPath != null && newEndpointPath != null)
            {
                var newPathInfo = new FileInfo(newEndpointPath);
                
                if (newPathInfo.Directory != null && !newPathInfo.Directory.Exists)
                    newPathInfo.Directory.Create();

                // Moves without overwrite, so an existing file at the target makes File.Move
                // throw.
                if (System.IO.File.Exists(oldPath))
                    System.IO.File.Move(oldPath, newEndpointPath);

                // The old file's directory is deleted only if it now has no files and no
                // subdirectories.
                var fi = new FileInfo(oldPath);

                if (fi.Directory != null
                    && fi.Directory.GetFiles().Length == 0
                    && fi.Directory.GetDirectories().Length == 0)
                {
                    fi.Directory.Delete(true);
                }

                // An endpoint is collected whenever both paths resolve, even if no file was moved.
                updatedEndpoints.Add(endpoint);
            }
        }

        var apiService = _serviceProvider.GetRequiredService<IApiService>();

        // Each collected endpoint is removed and then added again through the API service.
        foreach (var endpoint in updatedEndpoints)
        {
            await apiService.RemoveEndpointAsync(endpoint);
            await apiService.AddEndpointAsync(endpoint);
        }
    }

    /// <summary>
    /// Returns null when the normalized path is empty. A rooted path is used as is. A relative path
    /// becomes repository/base/path; for example, "a/b.ps1" with base "scripts" becomes
    /// repo/scripts/a/b.ps1 before the final normalization.
    /// </summary>
    private static string GetItemPath(string path, IConfigurationService configurationService, IFileService fileService, string basePath = null)
    {
        var normalized = fileService.NormalizeRelativePath(path);

        if (string.IsNullOrEmpty(normalized))
            return null;

        if (!System.IO.Path.IsPathRooted(normalized))
        {
            var normalizedBasePath = fileService.NormalizeBasePath(basePath);

            if (!string.IsNullOrEmpty(normalizedBasePath))
                normalized = System.IO.Path.Combine(normalizedBasePath, normalized);

            normalized = System.IO.Path.Combine(configurationService.RepositoryDirectory, normalized);
        }

        return fileService.NormalizePath(normalized);
    }

    /// <summary>
    /// Does nothing for an empty or missing path, and deletes the directory only when it has no
    /// files and no subdirectories.
    /// </summary>
    private static void TryDeleteDirectoryIfEmpty(string directoryPath)
    {
        if (string.IsNullOrEmpty(directoryPath) || !System.IO.Directory.Exists(directoryPath))
            return;

        var directory = new System.IO.DirectoryInfo(directoryPath);

        if (directory.GetFiles().Length == 0 && directory.GetDirectories().Length == 0)
            directory.Delete(true);
    }


    /// <summary>
    /// The settings are one record, which is never deleted.
    /// </summary>
    [Permission("settings", "delete")]
    public Task DeleteAsync(ModelOperationContext<Settings> context) => throw new NotSupportedException("The settings cannot be deleted.");

    /// <summary>
    /// The id is ignored, and the first settings row is returned. First throws if no row exists.
    /// </summary>
    [Permission("settings", "read")]
    public async Task<Settings> Get(LongRequest id)
    {
        await Task.CompletedTask;
        return _database.GetTable<Settings>().First();
    }


    [Permission("settings", "read")]
    public async Task<IEnumerable<Settings>> GetAll()
    {
        await Task.CompletedTask;
        // Materializes the table into an array before returning.
        return _database.GetTable<Settings>().ToArray();
    }
}
