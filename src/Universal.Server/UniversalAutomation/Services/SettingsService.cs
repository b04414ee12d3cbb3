/*
 * Handles create, update and read of the server's single Settings record and pushes each changed
 * value out to the parts that depend on it. Create returns the stored row if one exists. Otherwise
 * it inserts the item, starts or stops the configuration watcher, caches endpoint docs, schedules
 * the groom job and applies logging. Update reads the stored row first and then writes the new
 * one. It then compares old and new values field by field: environment changes re-run endpoint
 * updates and restart the security proxy, turning on JobRunId back-fills run ids, a new groom
 * interval reschedules grooming, and base-folder changes move script and endpoint files on disk.
 * Deletion throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using UniversalAutomation;

namespace UniversalAutomation.Services
{
    /// <summary>
    /// Registered as the transient IModelService&lt;Settings&gt; implementation.
    /// </summary>
    [Service(typeof(IModelService<Settings>), ServiceLifetime.Transient, false)]
    public class SettingsService : IModelService<Settings>
    {
        private readonly IDatabase _database;
        private readonly IPowerShellSerializer _serializer;
        private readonly IConfigurationSystemWatcher _watcher;
        private readonly IEndpointDocService _endpointDocService;
        private readonly INodeNameService _nodeNameService;
        private readonly ILogger<SettingsService> _logger;
        /// <summary>
        /// Used to resolve services at the point each update helper needs them: the security proxy,
        /// the endpoint and API services, LogConfigService and IConfigurationService.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        public SettingsService(
            IDatabase database,
            IPowerShellSerializer serializer,
            IConfigurationSystemWatcher watcher,
            IEndpointDocService endpointDocService,
            INodeNameService nodeNameService,
            ILogger<SettingsService> logger,
            IServiceProvider serviceProvider)
        {
            _database = database;
            _serializer = serializer;
            _watcher = watcher;
            _endpointDocService = endpointDocService;
            _nodeNameService = nodeNameService;
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        public async Task<Settings> CreateAsync(ModelOperationContext<Settings> context)
        {
            // Only one settings row is kept. If any row exists, the first one is returned
            // unchanged, the incoming item is ignored, and none of the steps below run.
            if (_database.GetTable<Settings>().Exists())
            {
                return _database.GetTable<Settings>().First();
            }

            var item = await _database.InsertAsync(context.Item);

            // The watcher state follows DisableAutoReload: true stops it, false starts it.
            if (item.DisableAutoReload)
            {
                await _watcher.StopAsync();
            }
            else
                await _watcher.StartAsync();

            
            // The parameterless RecurringJobManager works against Hangfire's current job storage.
            var manager = new RecurringJobManager();

            _endpointDocService.CacheDocs();

            // The groom job is removed and added again so that its cron comes from the inserted
            // row's GroomInterval through CronUtils.ToCron.
            manager.RemoveIfExists("groom");
            manager.AddOrUpdate<GroomService>("groom", x => x.Groom(), CronUtils.ToCron(item.GroomInterval));

            // The module refresh job id is specific to each node; for example, a node named web1
            // gives ModuleRefresh.web1. Any recurring job with that id is removed, and none is
            // added here.
            var jobId = $"ModuleRefresh.{_nodeNameService.GetNodeName()}";

            manager.RemoveIfExists(jobId);

            // Comparing against a fresh Settings object means logging is reconfigured only when
            // the inserted LogLevel differs from that object's default.
            UpdateSystemLogging(item, new Settings());

            // Serialize is false when the caller wants only the database change, without rewriting
            // settings.ps1.
            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<Settings>();
            }

            return item;
        }

        public Task DeleteAsync(ModelOperationContext<Settings> context)
        {
            throw new NotSupportedException();
        }


        public async Task<Settings> UpdateAsync(ModelOperationContext<Settings> context)
        {
            // The stored row is read before it is overwritten so each helper below can compare old
            // and new values. First throws if the table is empty.
            var previousSettings = (await _database.GetTable<Settings>().GetAsync()).First();
            var settings = context.Item;

            await _database.UpdateAsync(settings);

            // The helpers run after the new row is written, so any service they call that reads
            // settings from the database sees the new values.
            await UpdateApiEnvironments(settings, previousSettings);
            await UpdateSecurityEnvironment(settings, previousSettings);
            await UpdateJobRunId(settings, previousSettings);
            UpdateJobs(settings, previousSettings);
            // Script files move before endpoint files. Each move is skipped when its base folder
            // is unchanged or Serialize is false.
            UpdateScriptBasePath(context, previousSettings);
            await UpdateEndpointBasePath(context, previousSettings);
            UpdateSystemLogging(settings, previousSettings);

            // Make sure this is updated with the new base folder
            _endpointDocService.CacheDocs();

            if (settings.DisableAutoReload)
            {
                await _watcher.StopAsync();
            }
            else
                await _watcher.StartAsync();

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<Settings>();
            }

            return settings;
        }

        private async Task UpdateJobRunId(Settings settings, Settings previousSettings)
        {
            // Only the change from false to true back-fills run ids: every job with a null RunId
            // gets a fresh Guid and one database update. Turning the flag off changes nothing.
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
            // A change to either the default environment or the security environment restarts the
            // security proxy.
            if ((settings.DefaultEnvironment != previousSettings.DefaultEnvironment)
            ||  (settings.SecurityEnvironment != previousSettings.SecurityEnvironment))
            {
                _logger.LogInformation("Updating security with new environment");

                var proxy = _serviceProvider.GetRequiredService<Universal.ISecurityProxy>();
                await proxy.RestartAsync();
            }
        }

        private async Task UpdateApiEnvironments(Settings settings, Settings previousSettings)
        {
            // Every endpoint is passed through the endpoint model service with Serialize false.
            // Each one is processed again under the new environment, and no endpoint files are
            // rewritten.
            if (settings.DefaultEnvironment != previousSettings.DefaultEnvironment || 
                settings.ApiEnvironment != previousSettings.ApiEnvironment)
            {
                _logger.LogInformation("Updating endpoints with new environment");

                var apiService = _serviceProvider.GetRequiredService<IModelService<Endpoint>>();

                var items = await _database.GetTable<Endpoint>().GetAsync();

                foreach (var item in items)
                {
                    await apiService.UpdateAsync(new ModelOperationContext<Endpoint>(item) { Serialize = false });
                }
            }
        }

        private void UpdateJobs(Settings settings, Settings previousSettings)
        {

            var manager = new RecurringJobManager();

            // Grooming is rescheduled only when the interval changed. The module refresh job for
            // this node is removed on every update.
            if (settings.GroomInterval != previousSettings.GroomInterval)
            {
                manager.RemoveIfExists("groom");
                manager.AddOrUpdate<GroomService>("groom", x => x.Groom(), CronUtils.ToCron(settings.GroomInterval));
            }

            var nodeName = _nodeNameService.GetNodeName();


            var jobId = $"ModuleRefresh.{nodeName}";

            manager.RemoveIfExists(jobId);
        }

        private void UpdateSystemLogging(Settings settings, Settings previousSettings)
        {
            // Configure takes no arguments and runs only when the LogLevel strings differ.
            if (settings.LogLevel == previousSettings.LogLevel)
            {
                return;
            }

            var logConfigService = _serviceProvider.GetRequiredService<LogConfigService>();
            logConfigService.Configure();
        }

        private void UpdateScriptBasePath(ModelOperationContext<Settings> context, Settings previousSettings)
        {
            var config = _serviceProvider.GetRequiredService<IConfigurationService>();

            // Script and endpoint paths are resolved against this repository root.
            var repositoryPath = config.GetSettings().Data.RepositoryPath;

            var settings = context.Item;
            // Nothing moves when the folder is unchanged or the caller asked for no serialization.
            if (settings.ScriptBaseFolder == previousSettings.ScriptBaseFolder || !context.Serialize)
            {
                return;
            }

            _logger.LogDebug("Moving scripts to new folder");

            // A null ScriptBaseFolder puts scripts directly in the repository root. For example,
            // "scripts" gives <repo>/scripts, while null gives <repo>.
            var newBaseFolder = settings.ScriptBaseFolder == null ? repositoryPath : Path.Combine(repositoryPath, settings.ScriptBaseFolder);

            if (!Directory.Exists(newBaseFolder))
            {
                Directory.CreateDirectory(newBaseFolder);
            }

            // Folders are moved shortest path first, so a parent moves before its children. A
            // child that already travelled with its parent no longer exists at oldPath and is
            // skipped.
            foreach (var folder in _database.Folders.Where(m => m.Type == FolderType.ScriptFolder).OrderBy(m => m.Path.Length).ToArray())
            {
                var oldPath = GetItemPath(folder.Path, config, previousSettings.ScriptBaseFolder);
                var newPath = GetItemPath(folder.Path, config, settings.ScriptBaseFolder);

                if (Directory.Exists(oldPath))
                {

                    _logger.LogDebug("Moving " + oldPath + " to " + newPath);
                    // The destination's parent is created first because Directory.Move needs it to
                    // exist.
                    Directory.CreateDirectory(Path.GetDirectoryName(newPath));
                    Directory.Move(oldPath, newPath);
                }
            }

            // Update script paths
            foreach (var script in _database.Scripts.Get())
            {
                // Rooted FullPaths come back from GetItemPath unchanged, so for them oldPath and
                // newPath are the same.
                var oldPath = GetItemPath(script.FullPath, config, previousSettings.ScriptBaseFolder);
                var newPath = GetItemPath(script.FullPath, config, settings.ScriptBaseFolder);

                var file = new FileInfo(newPath);
                {
                    // Scripts that already moved with their folder no longer exist at oldPath and
                    // are skipped.
                    if (File.Exists(oldPath))
                    {
                        // Create the folder if it doesn't exist
                        if (!file.Directory.Exists)
                        {
                            file.Directory.Create();
                        }

                        File.Move(oldPath, newPath);

                        // Remove old folder if it's empty now
                        var old = new FileInfo(oldPath);

                        // Only the script's immediate old directory is removed, and only when it
                        // has no files and no subdirectories left.
                        if (old.Directory.GetFiles().Length == 0 && old.Directory.GetDirectories().Length == 0)
                        {
                            old.Directory.Delete(true);
                        }
                    }
                }

            }

            // The old base folder itself is deleted when no file remains anywhere beneath it, even
            // if empty subdirectories do. It is never deleted when it resolves to the repository
            // root.
            if (previousSettings.ScriptBaseFolder != null)
            {
                var oldPath = Path.Combine(repositoryPath, previousSettings.ScriptBaseFolder);
                if (oldPath != repositoryPath)
                {

                    // Remove any empty folders
                    if (Directory.Exists(oldPath) && !Directory.GetFiles(oldPath, "*", new EnumerationOptions()
                    {
                        RecurseSubdirectories = true
                    }).Any())
                    {
                        Directory.Delete(oldPath, true);
                    }
                }
            }
        }

        private async Task UpdateEndpointBasePath(ModelOperationContext<Settings> context, Settings previousSettings)
        {
            var settings = context.Item;

            var config = _serviceProvider.GetRequiredService<IConfigurationService>();

            var repositoryPath = config.GetSettings().Data.RepositoryPath;


            // The same skip rule as for scripts: an unchanged folder or Serialize false means
            // nothing moves.
            if (settings.ApiBaseFolder == previousSettings.ApiBaseFolder || !context.Serialize)
            {
                return;
            }

            // A null ApiBaseFolder falls back to .universal inside the repository, both here and
            // for the old and new paths below.
            var newBaseFolder = Path.Combine(repositoryPath, settings.ApiBaseFolder ?? ".universal");

            if (!Directory.Exists(newBaseFolder))
            {
                Directory.CreateDirectory(newBaseFolder);
            }


            var updatedApis = new List<Endpoint>();

            foreach (var script in _database.Endpoints.Get())
            {
                if (script.Path == null)
                {
                    continue;
                }

                // Leading / or \ characters are stripped so GetItemPath treats the path as
                // relative and places it under the base folder. For example, /users becomes users.
                var relativePath = script.Path.TrimStart('/').TrimStart('\\');

                var oldPath = GetItemPath(relativePath, config, previousSettings.ApiBaseFolder ?? ".universal");
                var newPath = GetItemPath(relativePath, config, settings.ApiBaseFolder ?? ".universal");

                var file = new FileInfo(newPath);
                {
                    if (File.Exists(oldPath))
                    {
                        // Create the folder if it doesn't exist
                        if (!file.Directory.Exists)
                        {
                            file.Directory.Create();
                        }

                        File.Move(oldPath, newPath);


                        // Remove old folder if it's empty now
                        var old = new FileInfo(oldPath);

                        if (old.Directory.GetFiles().Length == 0 && old.Directory.GetDirectories().Length == 0)
                        {
                            old.Directory.Delete(true);
                        }

                        // Only endpoints whose files were actually moved are collected for
                        // registering again.
                        updatedApis.Add(script);
                    }
                }
            }

            var apiService = _serviceProvider.GetRequiredService<IApiService>();

            // Each moved endpoint is removed from the API service and then added back.
            foreach (var ep in updatedApis)
            {
                await apiService.RemoveEndpointAsync(ep);
                await apiService.AddEndpointAsync(ep);
            }
        }

        /// <summary>
        /// Turns a stored path into an absolute one. Rooted paths pass through unchanged. Relative
        /// paths get basePath (if any) and then the repository path prefixed. Leading separators
        /// are trimmed so Path.Combine does not drop the left side. For example, basePath "scripts"
        /// and path "a/b.ps1" give &lt;repo&gt;/scripts/a/b.ps1 before NormalizePath.
        /// </summary>
        private static string GetItemPath(string path, IConfigurationService configurationService, string basePath = null)
        {
            if (!Path.IsPathRooted(path))
            {
                if (!string.IsNullOrEmpty(basePath))
                {
                    path = Path.Combine(basePath.TrimStart(Path.DirectorySeparatorChar), path.TrimStart(Path.DirectorySeparatorChar));
                }

                path = Path.Combine(configurationService.GetSetting(ConfigurationSetting.RepositoryPath), path.TrimStart(Path.DirectorySeparatorChar));
            }

            return path.NormalizePath();
        }

        public async Task<Settings> Get(LongRequest id)
        {
            await Task.CompletedTask;

            // The id is ignored and the first settings row is returned. First throws on an empty
            // table.
            return _database.GetTable<Settings>().First();
        }

        public async Task<IEnumerable<Settings>> GetAll()
        {
            await Task.CompletedTask;

            return _database.GetTable<Settings>().ToArray();
        }
    }
}
