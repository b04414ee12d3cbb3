/*
 * Manages snapshots of the configuration repository folder as zip archives: building them from the
 * folder, recording them as Deployment rows with optional content rows, and writing them back over
 * the folder. Each path that replaces the folder runs under a pause of the configuration watcher,
 * deletes or overwrites the repository directory, and then calls Reset on the universal
 * configuration service. Pinning marks one Deployment row as current by clearing Pinned on other
 * rows and copying its name and version onto this machine's Computer row. The module path instead
 * downloads a module with Save-PSResource and turns its version folder into the repository.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal
{
    /// <summary>
    /// Registered as the Platform.IDeploymentService implementation with a transient lifetime, so
    /// each resolution builds a new instance from the constructor's dependencies; it is also an MVC
    /// controller serving the routes below.
    /// </summary>
    [Service(typeof(Platform.IDeploymentService), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Transient, true)]
    public class DeploymentService : Controller, Platform.IDeploymentService
    {
        private UniversalAutomation.IUniversalConfigurationService _universalConfigurationService;
        private IConfigurationService _configurationService;
        private IFileService _fileService;
        private IConfigurationSystemWatcher _configurationSystemWatcher;
        private IDatabase _database;
        private IComputerService _computerService;
        private Microsoft.Extensions.Logging.ILogger<DeploymentService> _logger;

        public DeploymentService(UniversalAutomation.IUniversalConfigurationService universalConfigurationService, IConfigurationService configurationService, IFileService fileService, IConfigurationSystemWatcher configurationSystemWatcher, IDatabase database, IComputerService computerService, Microsoft.Extensions.Logging.ILogger<DeploymentService> logger)
        {
            _universalConfigurationService = universalConfigurationService;
            _configurationService = configurationService;
            _fileService = fileService;
            _configurationSystemWatcher = configurationSystemWatcher;
            _database = database;
            _computerService = computerService;
            _logger = logger;
        }

        [HttpPost]
        [Route("/api/v1/deployment")]
        [Permission("settings.deployments", "create")]
        public async Task<DeploymentContent> Generate(Deployment deployment)
        {
            // Checks run in order: missing version, exact duplicate, then any stored version above
            // the new one. With stored 1.0.0 and 1.2.0, a request for 1.2.0 fails as a duplicate,
            // 1.1.0 fails because 1.2.0 is greater, and 1.3.0 passes.
            if (string.IsNullOrEmpty(deployment.Version))
            {
                throw new Exception("Version is required.");
            }

            var table = _database.GetTable<Deployment>();
            
            if (table.Where(m => m.Version == deployment.Version).Exists())
            {
                throw new Exception("Version already exists.");
            }
            
            // Every stored version is parsed as a SemanticVersion, so one unparsable value in the
            // table makes this call throw, as does an unparsable requested version on the next
            // line.
            var allVersions = table.Get().Select(m => new SemanticVersion(m.Version))
                .ToList();
            
            var currentVersion = new SemanticVersion(deployment.Version);

            if (allVersions.Any(x => x > currentVersion))
            {
                throw new Exception("Version must be greater than existing versions.");
            }
            
            // Environment variable references in the configured path are expanded, so a value such
            // as %ProgramData%\Repo resolves to a real folder before copying.
            var repositoryDirectory = _configurationService.GetSettings().Data.RepositoryPath;
            repositoryDirectory = Environment.ExpandEnvironmentVariables(repositoryDirectory);

            // A fresh GUID folder per call keeps concurrent snapshots from sharing a staging
            // directory; the existence check below only matters on a collision.
            var tempDirectory = Path.Combine(Path.GetTempPath(), "Deployments", Guid.NewGuid().ToString("N"));
            
            if (Directory.Exists(tempDirectory))
            {
                Directory.Delete(tempDirectory, true);
            }

            // The archive is built from a staging copy rather than the live folder;
            // includeBaseDirectory is false, so entries are relative to the repository root,
            // matching ExtractContent, which unpacks into that root.
            _fileService.DirectoryCopy(repositoryDirectory, tempDirectory, true);
            
            var memStream = new MemoryStream();
            ZipFile.CreateFromDirectory(tempDirectory, memStream, System.IO.Compression.CompressionLevel.Optimal, false);
            Directory.Delete(tempDirectory, true);
            memStream.Position = 0;

            // The Deployment row is stored before any content row so the content can reference it,
            // and the instance InsertAsync returns replaces the request object from here on.
            deployment.Date = DateTime.UtcNow;
            deployment = await table.InsertAsync(deployment);
            var content = memStream.ToArray();

            // Only database storage keeps the archive bytes; for any other storage the zip built
            // above is not saved and an empty DeploymentContent is returned, although the
            // Deployment row has already been inserted.
            if (deployment.Storage == DeploymentStorage.Database)
            {
                var deploymentContent = new DeploymentContent()
                {
                    Content = content,
                    Deployment = deployment
                };
                    
                await _database.GetTable<DeploymentContent>().InsertAsync(deploymentContent);
                
                return deploymentContent;
            }

            return new DeploymentContent();
        }

        /// <summary>
        /// Restores a stored snapshot by name and version, awaited directly or run through
        /// RunMethod by DeployVersion. Only rows with database storage can be restored, others
        /// throw after the lookup, and First throws when no content row references the deployment.
        /// </summary>
        public async Task DeployInternal(string name, string version, bool pin)
        {
            var deployments = _database.GetTable<Deployment>();
            var deployment = deployments.Where(m => m.Name == name && m.Version == version).FirstOrDefault();

            if (deployment == null)
            {
                throw new Exception("No deployment found.");
            }

            if (deployment.Storage == DeploymentStorage.Database)
            {
                var content = _database.GetTable<DeploymentContent>()
                    .Where(m => m.Deployment.Id == deployment.Id).First();
                await ExtractContent(content.Content);

                // Pinning happens only after extraction has finished: every pinned row is cleared,
                // this row is set, and this machine's Computer row records its name and version.
                if (pin)
                {
                    await deployments.UpdateWhereAsync(m => m.Pinned, m =>
                    {
                        m.Pinned = false;
                    });
                    
                    deployment.Pinned = true;
                    await deployments.UpdateAsync(deployment);
                    
                    var computer = await _computerService.GetThisComputerAsync();
                    computer.DeploymentVersion = deployment.Version;
                    computer.DeploymentName = deployment.Name;
                    await _database.GetTable<Computer>().UpdateAsync(computer);
                }
            }
            else
            {
                throw new Exception("Deployment storage not supported.");
            }
        }

        [HttpPut]
        [Route("/api/v1/deployment/{name}/{version}")]
        [Permission("settings.deployments", "execute")]
        public async Task DeployVersion([FromRoute] string name, [FromRoute] string version, [FromQuery] bool pin, [FromQuery] bool synchronous)
        {
            // Unless synchronous, the work is handed to RunMethod rather than awaited here, so the
            // response does not wait for extraction to finish.
            if (synchronous)
            {
                await DeployInternal(name, version, pin);
                return;
            }
            _computerService.RunMethod<DeploymentService>(m => m.DeployInternal(name, version, pin));
        }

        /// <summary>
        /// Accepts a zip in the request body, writes it over the repository, then describes it from
        /// the first .psd1 file at the top of the extracted folder. Because extraction comes first,
        /// the folder is already replaced when no manifest is found and the call throws. For
        /// MyApp.psd1 with ModuleVersion 2.0.0 the row gets name MyApp and version 2.0.0.
        /// </summary>
        [HttpPut]
        [Route("/api/v1/deployment")]
        [Permission("settings.deployments", "execute")]
        public async Task<Deployment> Deploy([FromQuery] bool asModule, [FromQuery] bool unpinned)
        {
            using (var memStream = new MemoryStream())
            {
                // The body is buffered fully because the same bytes are both extracted and saved
                // as the content row.
                await Request.BodyReader.CopyToAsync(memStream);
                await ExtractContent(memStream.ToArray());

                var deployments = _database.GetTable<Deployment>();
                // asModule only sets Storage to Repository; the content row below is saved either
                // way.
                var deployment = new Deployment()
                {
                    Date = DateTime.UtcNow,
                    Storage = asModule ? DeploymentStorage.Repository : DeploymentStorage.Database,
                    Pinned = !unpinned
                };

                var resolvedRepositoryDirectory = Environment.ExpandEnvironmentVariables(_configurationService.GetSettings().Data.RepositoryPath);
                var manifestFile = Directory.GetFiles(resolvedRepositoryDirectory, "*.psd1").FirstOrDefault();
            
                if (manifestFile != null)
                {
                    using var ps = PowerShell.Create();
                    var psDataFile = ps.AddCommand("Import-PowerShellDataFile")
                        .AddParameter("Path", manifestFile).Invoke<Hashtable>();
                    
                    var manifest = psDataFile.FirstOrDefault();

                    deployment.Name = Path.GetFileName(manifestFile).Replace(".psd1", string.Empty);
                    deployment.Version = manifest?["ModuleVersion"]?.ToString();
                    deployment.Description = manifest?["Description"]?.ToString();
                }
                else
                {
                    throw new Exception("No deployment manifest found.");
                }
                
                // ClearPinnedDeploymentAsync unpins the first pinned row it finds and clears
                // deployment fields on every computer; the new row is then inserted already
                // pinned, and this path does not write the name or version onto any Computer row.
                if (!unpinned) await ClearPinnedDeploymentAsync();
                deployment = await deployments.InsertAsync(deployment);

                var deploymentContent = new DeploymentContent()
                {
                    Content = memStream.ToArray(),
                    Deployment = deployment
                };
                
                await _database.GetTable<DeploymentContent>().InsertAsync(deploymentContent);

                return deployment;
            }
        }

        /// <summary>
        /// Writes raw archive bytes over the repository without creating any Deployment row; it
        /// carries the permission attribute but no route.
        /// </summary>
        [Permission("settings.deployments", "execute")]
        public async Task Deploy(ReadOnlyMemory<byte> content)
        {
            await ExtractContent(content);
        }

        /// <summary>
        /// The whole replace, including Reset, runs inside the watcher pause, which is disposed
        /// only after the configuration has been reset.
        /// </summary>
        private async Task ExtractContent(ReadOnlyMemory<byte> deployment)
        {
            using (_configurationSystemWatcher.Pause())
            {
                var resolvedRepositoryDirectory = _configurationService.GetSettings().Data.RepositoryPath;
                resolvedRepositoryDirectory = Environment.ExpandEnvironmentVariables(resolvedRepositoryDirectory);

                var tempDirectory = Path.Combine(Path.GetTempPath(), "Deployments", Guid.NewGuid().ToString("N"));

                if (Directory.Exists(tempDirectory))
                {
                    Directory.Delete(tempDirectory, true);
                }
                
                // A failed delete is logged and not rethrown, so the overwriting copy below lays
                // the archive over whatever files remain, and files absent from the archive can
                // survive.
                if (Directory.Exists(resolvedRepositoryDirectory))
                {
                    try
                    {
                        Directory.Delete(resolvedRepositoryDirectory, true);
                    }
                    catch(Exception ex)
                    {
                        _logger.LogError(ex, "Failed to delete repository directory.");
                    }
                }

                using var memStream = new MemoryStream(deployment.ToArray());
                using var archive = new ZipArchive(memStream);
                // Entries are unpacked to a fresh staging folder, copied into the repository with
                // overwrite, and the staging folder is removed afterwards.
                archive.ExtractToDirectory(tempDirectory, true);
                _fileService.DirectoryCopy(tempDirectory, resolvedRepositoryDirectory, true);
                Directory.Delete(tempDirectory, true);
                await _universalConfigurationService.Reset();
            }
        }

        /// <summary>
        /// Same split as DeployVersion: synchronous awaits DeployModuleInternal, otherwise the call
        /// goes to RunMethod and the request returns without waiting on it.
        /// </summary>
        [HttpPut]
        [Route("/api/v1/deployment/module/{module}/{version}")]
        [Permission("settings.deployments", "execute")]
        public async Task DeployModuleAsync([FromRoute]string module, [FromRoute]string version, [FromQuery] string repository, [FromQuery] bool synchronous)
        {
            if (synchronous)
            {
                await DeployModuleInternal(module, version, repository);
                return;
            }
            _computerService.RunMethod<DeploymentService>(m => m.DeployModuleInternal(module, version, repository));
        }

        [HttpGet]
        [Route("/api/v1/deployment")]
        [Permission("settings.deployments", "read")]
        public async Task<IEnumerable<Deployment>> GetAsync()
        {
            return await _database.GetTable<Deployment>().GetAsync();
        }
        
        /// <summary>
        /// The content row that references the deployment is removed first when present, then the
        /// deployment row itself; a deployment without a content row skips that step.
        /// </summary>
        [HttpDelete]
        [Route("/api/v1/deployment/{id:long}")]
        [Permission("settings.deployments", "delete")]
        public async Task DeleteAsync([FromRoute] long id)
        {            
            var table = _database.GetTable<Deployment>();
            var entity = await table.GetAsync(id);
            
            var content = _database.GetTable<DeploymentContent>()
                .Where(m => m.Deployment.Id == id).FirstOrDefault();

            if (content != null)
            {
                await _database.GetTable<DeploymentContent>().DeleteAsync(content);
            }

            await table.DeleteAsync(entity);
        }

        /// <summary>
        /// Replaces the repository with one version of a module fetched by Save-PSResource and
        /// records it as the pinned deployment for this machine.
        /// </summary>
        public async Task DeployModuleInternal(string module, string version, string repository)
        {
            using (_configurationSystemWatcher.Pause())
            {
                var repositoryDirectory = _configurationService.GetSettings().Data.RepositoryPath;
                repositoryDirectory = Environment.ExpandEnvironmentVariables(repositoryDirectory);

                if (Directory.Exists(repositoryDirectory))
                {
                    try
                    {                
                        Directory.Delete(repositoryDirectory, true);
                    }
                    catch(Exception ex)
                    {
                        _logger.LogError(ex, "Failed to delete repository directory.");
                    }
                }
                
                // The download folder is created inside the repository path itself, so the
                // repository folder exists again after the delete above.
                var tempDirectory = Path.Combine(repositoryDirectory, "Modules");
                Directory.CreateDirectory(tempDirectory);
                
                using (var ps = PowerShell.Create())
                {
                    ps.AddCommand("Save-PSResource")
                        .AddParameter("Name", module)
                        .AddParameter("Version", version)
                        .AddParameter("Path", tempDirectory);
                    // A null repository leaves the Repository parameter off the command.
                    if (repository != null) ps.AddParameter("Repository", repository);

                    await ps.InvokeAsync();

                    // The download sits at Modules/<module>/<version>, for example
                    // Modules/MyApp/1.0.0; it is moved aside, the repository folder is removed,
                    // and it is then moved into the repository folder's place.
                    var moduleDirectory = Path.Combine(repositoryDirectory, "Modules", module, version);
                    // The staging folder sits beside the repository, so C:\Repo becomes C:\Repo.
                    // followed by 32 hex digits; trimming trailing separators keeps a path like
                    // C:\Repo\ from yielding a folder inside the repository, which is deleted on
                    // the next line.
                    var stagingDirectory = repositoryDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + "." + Guid.NewGuid().ToString("N");
                    Directory.Move(moduleDirectory, stagingDirectory);
                    Directory.Delete(repositoryDirectory, true);
                    Directory.Move(stagingDirectory, repositoryDirectory);
                    await _universalConfigurationService.Reset();

                    var deployments = _database.GetTable<Deployment>();
                    var deployment = new Deployment()
                    {
                        Name = module,
                        Date = DateTime.UtcNow,
                        Version = version,
                        Storage = DeploymentStorage.Repository,
                        Pinned = true
                    };

                    // Other pinned rows are unpinned first, as in DeployInternal, before the row
                    // is added as pinned.
                    await deployments.UpdateWhereAsync(m => m.Pinned, m =>
                    {
                        m.Pinned = false;
                    });
                    await deployments.InsertAsync(deployment);

                    var computer = await _computerService.GetThisComputerAsync();
                    computer.DeploymentVersion = deployment.Version;
                    computer.DeploymentName = deployment.Name;
                    await _database.GetTable<Computer>().UpdateAsync(computer);
                }
            }
        }
        
        /// <summary>
        /// Unpins only the first pinned row found and returns early when none is pinned. When one
        /// is found, DeploymentName and DeploymentVersion are cleared on every Computer row, not
        /// only this machine's.
        /// </summary>
        [HttpDelete]
        [Route("/api/v1/deployment")]
        [Permission("settings.deployments", "execute")]
        public async Task ClearPinnedDeploymentAsync()
        {
            var deployments = _database.GetTable<Deployment>();
            
            var deployment = deployments.Where(m => m.Pinned).FirstOrDefault();
            
            if (deployment == null)
            {
                return;
            }

            deployment.Pinned = false;
            await deployments.UpdateAsync(deployment);

            var computers = _database.GetTable<Computer>().Get();

            foreach (var computer in computers)
            {
                computer.DeploymentVersion = null;
                computer.DeploymentName = null;
                await _database.GetTable<Computer>().UpdateAsync(computer);
            }
        }
    }
}
