/*
 * Manages apps as database rows plus a folder on disk, keeping the app script, an optional .psm1
 * module file, the per-page scripts and the serialized Dashboard configuration in step.
 * context.Serialize picks the direction of the sync. When it is true, the model is written to
 * disk. When it is false, Content and Pages are read back from disk through UpdateContent and
 * LoadPagesFromDisk. Page rows and files go through the injected DashboardPage model service,
 * starts and refreshes are queued through the job service, and _dataSource.NotifyChange follows
 * each change. Delete and update skip the app named "PowerShell Universal Apps Documentation".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using Universal.Server.Services;
using PowerShellUniversal.Platform;
using UniversalDashboard.Interfaces;

namespace UniversalAutomation.Services;

[Service(typeof(IModelService<Dashboard>))]
public class DashboardService : IModelService<Dashboard>
{
    readonly IFileService _fileService;
    readonly IDatabase _database;
    readonly IPowerShellSerializer _serializer;
    readonly IPathService _pathService;
    readonly IDashboardManager _dashboardManager;
    readonly IDashboardAssetManager _assetManager;
    readonly IConfigurationService _configurationService;
    readonly UniversalEndpointDataSource _dataSource;
    readonly IConfigurationSystemWatcher _systemWatcher;
    readonly ILogger<DashboardService> _logger;
    readonly IPowerShellSerializer<DashboardPage> _dashboardPageSerializer;
    /// <summary>
    /// Page persistence is delegated here, so page file naming and deletion follow
    /// DashboardPageService's rules.
    /// </summary>
    readonly IModelService<DashboardPage> _dashboardPageService;
    /// <summary>
    /// Despite its name, this holds the injected IJobService used for EnqueueLocal.
    /// </summary>
    readonly IJobService _dashboardManagerService;
    
    public DashboardService(IFileService fileService, IDatabase database, IPowerShellSerializer serializer, IPathService pathService, IDashboardManager dashboardManager, IDashboardAssetManager assetManager, IConfigurationService configurationService, UniversalEndpointDataSource dataSource, IConfigurationSystemWatcher watcher, ILogger<DashboardService> logger, IPowerShellSerializer<DashboardPage> dashboardPageSerializer, IModelService<DashboardPage> dashboardPageService, IJobService jobService)
    {
        _fileService = fileService;
        _database = database;
        _serializer = serializer;
        _pathService = pathService;
        _dashboardManager = dashboardManager;
        _assetManager = assetManager;
        _configurationService = configurationService;
        _dataSource = dataSource;
        _systemWatcher = watcher;
        _logger = logger;
        _dashboardPageSerializer = dashboardPageSerializer;
        _dashboardPageService = dashboardPageService;
        _dashboardManagerService = jobService;
    }
    
    public async Task<Dashboard> CreateAsync(ModelOperationContext<Dashboard> context)
    {
        using (_systemWatcher.Pause())
        {
            var dashboard = context.Item;
            // The name is trimmed before the duplicate check, so "Sales " and "Sales" are treated
            // as the same name.
            dashboard.Name = dashboard.Name.Trim();
            var name = dashboard.Name;
            var existingApp = _database.GetTable<Dashboard>().FirstOrDefault(m => m.Name == name);
            if (existingApp != null)
            {
                throw new Exception($"App with the name {name} already exists.");
            }
            
            // The default location derives from the name, e.g. "Sales" gives
            // dashboards/Sales/Sales.ps1.
            dashboard.FilePath ??= Path.Combine("dashboards", dashboard.Name, dashboard.Name + ".ps1");
            var dashboardPath = _pathService.GetItemPath(dashboard.FilePath);
            var folder = Path.GetDirectoryName(dashboardPath);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Template, content and page handling runs only for apps without a Module; apps with a
            // Module skip straight to the module file read.
            if (dashboard.Module.IsNullOrEmpty())
            {
                // Order matters: the template may fill Content first, UpdateContent then writes it
                // (or reads the script when not serializing), and LoadPagesFromDisk runs last.
                await SetTemplateContents(context);

                await UpdateContent(context, dashboard, dashboardPath);

                await LoadPagesFromDisk(context);

                foreach (var page in dashboard.Pages)
                {
                    page.DashboardId = dashboard.Id;
                }
            }
            
            // Reads the .psm1 beside the script when it exists, whether or not Module is set.
            await UpdateModuleContent(dashboard);

            // Pages are then saved from the object returned by the insert.
            dashboard = await _database.GetTable<Dashboard>().InsertAsync(dashboard);

            foreach (var page in dashboard.Pages)
            {
                // Each page goes through the page service's UpdateAsync with the same Serialize
                // flag, which recomputes its file path and writes its script when serializing.
                await _dashboardPageService.UpdateAsync(new ModelOperationContext<DashboardPage>(page) { Serialize = context.Serialize });
            }

            if (dashboard.DisableAutoStart == false)
            {
                _dashboardManagerService.EnqueueLocal<IDashboardManager>(m => m.StartOnNode(dashboard));
            }

            _dataSource.NotifyChange();

            if (context.Serialize)
            {
                // Regenerates the serialized Dashboard configuration, with Name passed as the
                // selector.
                await _serializer.SerializeToFileAsync<Dashboard, string>(m => m.Name);   
            }

            return dashboard;
        }
    }

    /// <summary>
    /// Serialize true writes Content to the script through the file service; false replaces Content
    /// with the script's text from disk.
    /// </summary>
    private async Task UpdateContent(ModelOperationContext<Dashboard> context, Dashboard dashboard, string dashboardPath)
    {
        if (context.Serialize)
        {
            await _fileService.WriteAllTextAsync(dashboardPath, dashboard.Content);
        }
        else
        {
            dashboard.Content = await File.ReadAllTextAsync(dashboardPath);
        }
    }

    public async Task DeleteAsync(ModelOperationContext<Dashboard> context)
    {
        // Returns without stopping the app or changing any row or file.
        if (context.Item.Name == "PowerShell Universal Apps Documentation")
        {
            return;
        }
        
        using (_systemWatcher.Pause())
        {
            var dashboard = context.Item;
            // The app is stopped and endpoints are notified before any rows are removed.
            _dashboardManager.StopOnNode(dashboard);
            _dataSource.NotifyChange();
            foreach (var page in dashboard.Pages)
            {
                // Pages go through the page service so their rows and, when serializing, their
                // script files are removed.
                await _dashboardPageService.DeleteAsync(new ModelOperationContext<DashboardPage>(page) { Serialize = context.Serialize });
            }
            await _database.DeleteAsync(dashboard);

            if (context.Serialize)
            {
                var dashboardPath = _pathService.GetItemPath(dashboard.FilePath);
                var folder = Path.GetDirectoryName(dashboardPath);

                if (Directory.Exists(folder))
                {
                    // Deletes the app's whole folder recursively, e.g. dashboards/Sales, including
                    // the module file and anything left in pages.
                    Directory.Delete(folder, true);
                }
                
                await _serializer.SerializeToFileAsync<Dashboard, string>(m => m.Name);
            }
        }
    }

    public async Task<Dashboard> UpdateAsync(ModelOperationContext<Dashboard> context)
    {
        // Skip over updates to the documentation 
        var existingDashboard = await _database.GetTable<Dashboard>().GetAsync(context.Item.Id);
        // The stored row is checked by Id, not the incoming name. When no row exists, ?. yields
        // null and the update proceeds.
        if (existingDashboard?.Name == "PowerShell Universal Apps Documentation")
        {
            return context.Item;
        }
        
        using (_systemWatcher.Pause())
        {
            var dashboard = context.Item;
            dashboard.Name = dashboard.Name.Trim();
            var dashboardPath = _pathService.GetItemPath(dashboard.FilePath);

            // When loading from disk, a script found in another folder than the stored app's path
            // is ignored. For example, old/Sales/Sales.ps1 does not overwrite an app at
            // dashboards/Sales.
            if (!context.Serialize && context.FileName != null)
            {
                var fileNamePath = Path.Combine(context.RootPath, context.FileName);
                var dashboardFolder = Path.GetDirectoryName(fileNamePath);
                var blockFileFolder = Path.GetDirectoryName(dashboardPath);

                // This means we're trying to write a version of the dashboard in another folder that is current.
                if (!dashboardFolder.EqualsIgnoreCase(blockFileFolder))
                {
                    return context.Item;
                }
            }
            
            // The module file is written only when ModuleContent is non-empty; empty content
            // leaves any existing .psm1 untouched.
            if (dashboard.ModuleContent.IsNotNullOrEmpty() && context.Serialize)
            {
                var moduleFilePath = Path.ChangeExtension(dashboardPath, ".psm1");

                await _fileService.WriteAllTextAsync(moduleFilePath, dashboard.ModuleContent);
            }
            
            await UpdateContent(context, dashboard, dashboardPath);

            // Pages are rebuilt from disk only when not serializing, before the row update stores
            // them.
            await LoadPagesFromDisk(context);
            
            await _database.GetTable<Dashboard>().UpdateAsync(dashboard);

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<Dashboard, string>(m => m.Name);
            }

            _dataSource.NotifyChange();
            
            // Refresh is queued after endpoints are notified and only when AutoDeploy is set.
            if (dashboard.AutoDeploy)
            {
                _dashboardManagerService.EnqueueLocal<IDashboardManager>(m => m.Refresh(dashboard));
            }

            return dashboard;
        }
    }

    public async Task<Dashboard> Get(LongRequest id)
    {
        return await _database.GetTable<Dashboard>().GetAsync((long)id);
    }

    public async Task<IEnumerable<Dashboard>> GetAll()
    {
        return await _database.GetTable<Dashboard>().GetAsync();
    }

    /// <summary>
    /// Rebuilds dashboard.Pages from the *.ps1 files in the pages folder and deletes rows for pages
    /// no longer on disk. It does nothing when serializing.
    /// </summary>
    private async Task LoadPagesFromDisk(ModelOperationContext<Dashboard> context)
    {
        if (context.Serialize)
        {
            return;
        }

        var dashboard = context.Item;
        dashboard.FilePath ??= Path.Combine("dashboards", dashboard.Name, dashboard.Name + ".ps1");
            
        var dashboardPath = _pathService.GetItemPath(dashboard.FilePath);
        // Existing rows are fetched before Pages is cleared so their Ids can be reused for pages
        // read back from disk.
        var existingPages = await _database.GetTable<DashboardPage>().WhereAsync(m => m.DashboardId == dashboard.Id);

        var folder = Path.GetDirectoryName(dashboardPath);
        if (folder == null)
        {
            return;
        }
        
        var pagesFolder = Path.Combine(folder, "pages");
        
        // When the pages folder does not exist, Pages ends empty and no rows are deleted.
        dashboard.Pages.Clear();

        if (Path.Exists(pagesFolder))
        {
            foreach (var file in Directory.GetFiles(pagesFolder, "*.ps1"))
            {
                try
                {
                    // Each file is deserialized with the app's folder as the base path; only the
                    // first item in a successful result is used.
                    var results = _dashboardPageSerializer.Deserialize(file, folder);

                    if (!results.Success)
                    {
                        _logger.LogWarning("Failed to read page " + Path.GetFileName(file));
                        continue;
                    }
                    
                    var pageFromDisk = results.Items.FirstOrDefault();
                        
                    if (pageFromDisk == null)
                    {
                        continue;
                    }
                                                        
                    // The name match is case-insensitive, so a file for "home" keeps the Id of the
                    // row "Home"; an unmatched page gets Id 0.
                    var pageFromDatabase = existingPages.FirstOrDefault(m => m.Name.EqualsIgnoreCase(pageFromDisk.Name));
                    pageFromDisk.Id = pageFromDatabase?.Id ?? 0;
                    pageFromDisk.DashboardId = dashboard.Id;
                    dashboard.Pages.Add(pageFromDisk);

                }
                catch (Exception ex)
                {
                    // A failure on one file is logged and the loop moves on to the next file.
                    _logger.LogWarning(ex, "Failed to read page " + Path.GetFileName(file));
                }
            }

            // Rows whose name matches no loaded page are deleted, e.g. rows Home and About with
            // only Home on disk removes About. This comparison is case-sensitive, unlike the Id
            // match above.
            foreach (var page in existingPages.ToList().Where(page => dashboard.Pages.All(m => m.Name != page.Name)))
            {
                await _database.DeleteAsync(page);
            }
        }
    }
    
    /// <summary>
    /// Applies only when serializing and a Template is named. Framework templates/&lt;Template&gt;
    /// is tried first, then &lt;data&gt;/templates/apps/&lt;Template&gt;. Each applies only while
    /// Content is still empty: it reads dashboard.ps1 into Content and copies the whole template
    /// folder into the app's folder.
    /// </summary>
    private async Task SetTemplateContents(ModelOperationContext<Dashboard> context)
    {
        var dashboard = context.Item;
        var dashboardPath = _pathService.GetItemPath(dashboard.FilePath);
        if (context.Serialize && !string.IsNullOrEmpty(dashboard.Template))
        {
            var framework = _assetManager.GetFramework();
            var examplePath = Path.Combine(framework.Path, "templates", dashboard.Template);
            
            if (string.IsNullOrEmpty(dashboard.Content) && Directory.Exists(examplePath))
            {
                var fileName = Path.Combine(examplePath, "dashboard.ps1");
                dashboard.Content = await File.ReadAllTextAsync(fileName);
                var dir = Path.GetDirectoryName(dashboardPath);
                _fileService.DirectoryCopy(examplePath, dir, true);
            }

            var appDataPath = _configurationService.GetSetting(ConfigurationSetting.Data);
            examplePath = Path.Combine(appDataPath, "templates", "apps", dashboard.Template);
            if (string.IsNullOrEmpty(dashboard.Content) && Directory.Exists(examplePath))
            {
                var fileName = Path.Combine(examplePath, "dashboard.ps1");
                dashboard.Content = await File.ReadAllTextAsync(fileName);
                    
                var dir = Path.GetDirectoryName(dashboardPath);
                _fileService.DirectoryCopy(examplePath, dir, true);
            }
        }
    }

    /// <summary>
    /// Reads the .psm1 with the script's base name, e.g. Sales.ps1 gives Sales.psm1. When it is
    /// absent, ModuleContent is left unchanged.
    /// </summary>
    private async Task UpdateModuleContent(Dashboard dashboard)
    {
        var dashboardPath = _pathService.GetItemPath(dashboard.FilePath);
        var moduleFilePath = Path.ChangeExtension(dashboardPath, ".psm1");
        if (File.Exists(moduleFilePath))
        {
            dashboard.ModuleContent = await File.ReadAllTextAsync(moduleFilePath);
        }
    }
}
