/*
 * Keeps dashboard pages as database rows and, when asked, as one PowerShell script per page in a
 * "pages" folder beside the parent dashboard's script. Create, update and delete first load the
 * parent dashboard and throw "App not found." if it is missing. They then change the database row,
 * and touch the disk only when context.Serialize is true. Each of these methods holds the
 * configuration watcher paused until its using block ends. Page file paths always come from
 * GetPageFileName, which rejects names that resolve outside the pages folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Management.Automation;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using PowerShellUniversal;
using Universal.Server.Services;
using PowerShellUniversal.Platform;
using UniversalAutomation.Common.Interfaces;
using UniversalDashboard.Interfaces;

namespace UniversalAutomation.Services
{
    [Service(typeof(IModelService<DashboardPage>))]
    public class DashboardPageService : IModelService<DashboardPage>
    {
        readonly IPowerShellSerializer<DashboardPage> _serializer;
        readonly IDatabase _database;
        readonly IPathService _pathService;
        readonly IConfigurationSystemWatcher _systemWatcher;
        readonly IJobService _jobService;
        readonly INotificationService _notificationService;

        public DashboardPageService(IPowerShellSerializer<DashboardPage> serializer, IDatabase database, IPathService pathService, IConfigurationSystemWatcher watcher, IJobService jobService, INotificationService notificationService)
        {
            _serializer = serializer;
            _database = database;
            _pathService = pathService;
            _systemWatcher = watcher;
            _jobService = jobService;
            _notificationService = notificationService;
        }

        public async Task<DashboardPage> CreateAsync(ModelOperationContext<DashboardPage> context)
        {
            using (_systemWatcher.Pause())
            {
                var page = context.Item;

                var app = await _database.GetTable<Dashboard>().GetAsync(page.DashboardId);

                if (app == null)
                {
                    throw new Exception("App not found.");
                }

                // The pages folder sits next to the dashboard script, e.g. a dashboard at
                // dashboards/Sales/Sales.ps1 gives <root>/dashboards/Sales/pages.
                var folder = Path.GetDirectoryName(_pathService.GetItemPath(app.FilePath));
                var pagesFolder = Path.Combine(folder, "pages");
                
                // FileName is set before the insert, so the stored row carries the full script
                // path even when nothing is written to disk.
                page.FileName = GetPageFileName(pagesFolder, page.Name);
                
                // The row is inserted before the file is written, so a failure while writing
                // leaves the row in place.
                await _database.InsertAsync(page);

                if (context.Serialize)
                {
                    if (!Directory.Exists(pagesFolder))
                    {
                        Directory.CreateDirectory(pagesFolder);    
                    }

                    // The serializer takes a collection, so the single page is wrapped in a
                    // one-element array.
                    var script = _serializer.Serialize(new[] { page });
                    // Path.Combine with one argument returns it unchanged, so this is
                    // page.FileName.
                    var fileName = Path.Combine(page.FileName);
                    await File.WriteAllTextAsync(fileName, script);
                }

                return page;
            }
        }

        public async Task DeleteAsync(ModelOperationContext<DashboardPage> context)
        {
            using (_systemWatcher.Pause())
            {
                var page = context.Item;

                var app = await _database.GetTable<Dashboard>().GetAsync(page.DashboardId);

                if (app == null)
                {
                    throw new Exception("App not found.");
                }

                // The row is removed first, and the file is deleted only when serializing and when
                // the stored FileName still exists.
                await _database.DeleteAsync(page);

                if (context.Serialize)
                {
                    if (File.Exists(page.FileName))
                    {
                        File.Delete(page.FileName);
                    }
                }
            }
        }

        public async Task<DashboardPage> UpdateAsync(ModelOperationContext<DashboardPage> context)
        {
            using (_systemWatcher.Pause())
            {
                var page = context.Item;

                var dashboard = await _database.GetTable<Dashboard>().GetAsync(page.DashboardId);

                if (dashboard == null)
                {
                    throw new Exception("App not found.");
                }

                // The previous path is kept so a renamed page's old script can be removed after
                // the new path is computed.
                var oldFileName = page.FileName;
                var folder = Path.GetDirectoryName(_pathService.GetItemPath(dashboard.FilePath));
                var pagesFolder = Path.Combine(folder, "pages");
                
                // The path is recomputed from the current name, so renaming "Home" to "Start"
                // moves it from pages/Home.ps1 to pages/Start.ps1.
                page.FileName = GetPageFileName(pagesFolder, page.Name);
                
                await _database.UpdateAsync(page);

                if (context.Serialize)
                {
                    if (!Directory.Exists(pagesFolder))
                    {
                        Directory.CreateDirectory(pagesFolder);    
                    }
                    // The old file is deleted only when it differs from the new path, so saving
                    // under an unchanged name never removes the file about to be rewritten.
                    if (oldFileName != null && oldFileName != page.FileName && Path.Exists(oldFileName))
                    {
                        File.Delete(oldFileName);
                    }
                    var script = _serializer.Serialize(new[] { page });
                    if (string.IsNullOrWhiteSpace(script))
                    {
                        if (File.Exists(page.FileName))
                        {
                            File.Copy(page.FileName, Path.ChangeExtension(page.FileName,
                                $".{DateTime.Now.ToFileTime()}.bak"));
                            await _notificationService.SendNotification(new Notification()
                            {
                                Title = "Backup of file created.",
                                Description =
                                    $"A backup for {Path.GetFileName(page.FileName)} was made in the repository directory because an empty value was being saved. If you intended to do this, you can delete the backup.",
                                CreatedTime = DateTime.UtcNow,
                                Level = NotificationLevel.Information
                            });
                        }
                    }
                    await File.WriteAllTextAsync(page.FileName, script);

                    // A refresh of the parent dashboard is queued only on the serializing path and
                    // only when that dashboard has AutoDeploy set.
                    if (dashboard.AutoDeploy)
                    {
                        _jobService.EnqueueLocal<IDashboardManager>(x => x.Refresh(dashboard));
                    }
                }

                return page;
            }
        }

        public async Task<DashboardPage> Get(LongRequest id)
        {
            return await _database.GetTable<DashboardPage>().GetAsync((long)id);
        }

        public async Task<IEnumerable<DashboardPage>> GetAll()
        {
            return await _database.GetTable<DashboardPage>().GetAsync();
        }

        /// <summary>
        /// Appends ".ps1" to the name and checks the result against the full path of the pages
        /// folder. "Home" gives a relative path of Home.ps1 and is accepted. "../x" gives ../x.ps1,
        /// and a rooted name gives a rooted or ".."-prefixed relative path, so both throw "Invalid
        /// page name.".
        /// </summary>
        private static string GetPageFileName(string pagesFolder, string name)
        {
            var fileName = Path.Combine(pagesFolder, name + ".ps1");
            var relative = Path.GetRelativePath(Path.GetFullPath(pagesFolder), Path.GetFullPath(fileName));
            if (Path.IsPathRooted(relative) || relative == ".." ||
                relative.StartsWith(".." + Path.DirectorySeparatorChar) ||
                relative.StartsWith(".." + Path.AltDirectorySeparatorChar))
            {
                throw new Exception("Invalid page name.");
            }
            return fileName;
        }
    }
}
