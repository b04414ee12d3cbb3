/*
 * Runs one configuration synchronization pass. It optionally syncs configuration files, runs the
 * initialization script on a first sync, then reads each configuration type in a fixed order,
 * installing required modules between the basic types and the rest. After that it picks a root
 * module and, on a full sync, discovers it and processes the module queue. Endpoint changes are
 * deferred through a scope for the whole pass. Any failure is held until that scope is disposed,
 * then rethrown.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Hangfire.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using PowerShellUniversal;
using PowerShellUniversal.Automation;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Models.Testing;
using PowerShellUniversal.Models.Workflows;

namespace UniversalAutomation.Services
{
    public partial class UniversalConfigurationService : IUniversalConfigurationService
    {
        /// <summary>
        /// initializationScriptAlreadyRun lets the caller suppress the script run on an initial
        /// sync. syncContext.Module being set limits the pass: no manifest, no root discovery and
        /// no module queue.
        /// </summary>
        public async Task SynchronizeAsync(bool initializationScriptAlreadyRun, SyncContext syncContext, CancellationToken cancellationToken)
        {
            // The scope is taken outside the try so it exists on both the success and the failure
            // path. It is disposed only after all the reads, so deferred endpoint changes are
            // applied together at the end.
            var _endpointScope = this.DeferEndpointChanges(syncContext.Statuses);
            // This holds a failure from the try block so disposal of the endpoint scope can happen
            // before the exception surfaces.
            Exception? deferredException = null;
            try
            {
                using (PowerShellUniversal.LogContext.SystemScope())
                using (PowerShellUniversal.LogContext.Feature("Configuration"))
                {
                    // RootPath falls back to the repository directory only when the caller left it
                    // null; the initialization script below uses it.
                    syncContext.RootPath ??= _configService.RepositoryDirectory;

                    IConfigurationFileSync configfileSync = _serviceProvider.GetRequiredService<IConfigurationFileSync>();
                    if (configfileSync.Enabled)
                    {
                        await configfileSync.SynchronizeAsync(cancellationToken);
                    }

                    // The script runs only on an initial sync that the caller has not already
                    // covered, and always before module installation.
                    if (syncContext.InitialSync && !initializationScriptAlreadyRun)
                    {
                        // If we're told to, run any scripts before we install modules.
                        this.RunInitializationScript(syncContext.RootPath);
                    }

                    // Vaults, logging targets, tags, variables, translations and settings are read
                    // before required modules are installed. Each read's result is discarded.
                    _ = await this.Read<Vault>(syncContext, cancellationToken);
                    _ = await this.Read<LoggingTarget>(syncContext, cancellationToken);
                    _ = await this.Read<Tag>(syncContext, cancellationToken);
                    _ = await this.Read<Variable>(syncContext, cancellationToken);
                    _ = await this.Read<Translation>(syncContext, cancellationToken);
                    _ = await this.Read<Settings>(syncContext, cancellationToken);

                    // The manifest is looked up only for a full sync. When syncContext.Module is
                    // set, or no manifest provider exists, this is null.
                    var repositoryManifest = syncContext.Module == null ? _repositoryManifest?.GetRepositoryManifest() : null;

                    await this.EnsureRequiredModulesInstalledAsync(repositoryManifest!, cancellationToken);

                    _ = await this.Read<PowerShellMiddleware>(syncContext, cancellationToken);
                    _ = await this.Read<License>(syncContext, cancellationToken);
                    _ = await this.Read<Role>(syncContext, cancellationToken);
                    _ = await this.Read<AccessControl>(syncContext, cancellationToken);
                    _ = await this.Read<ExecutionEnvironment>(syncContext, cancellationToken);
                    _ = await this.Read<Folder>(syncContext, cancellationToken);

                    // Before we sync PowerShell endpoints we have to sync some additional configurations which are
                    // required
                    _ = await this.Read<Script>(syncContext, cancellationToken);
                    _ = await this.Read<AuthenticationMethod>(syncContext, cancellationToken);

                    _ = await this.Read<EndpointDocumentation>(syncContext, cancellationToken);

                    _ = await this.Read<ComputerGroup>(syncContext, cancellationToken);
                    _ = await this.Read<PowerShellUniversal.Endpoint>(syncContext, cancellationToken);
                    _ = await this.Read<AiAgent>(syncContext, cancellationToken);
                    _ = await this.Read<PowerShellUniversal.Models.Workflows.Workflow>(syncContext, cancellationToken);
                    _ = await this.Read<Schedule>(syncContext, cancellationToken);
                    _ = await this.Read<PublishedFolder>(syncContext, cancellationToken);
                    _ = await this.Read<RateLimitRule>(syncContext, cancellationToken);
                    _ = await this.Read<Trigger>(syncContext, cancellationToken);
                    _ = await this.Read<Terminal>(syncContext, cancellationToken);
                    _ = await this.Read<Notebook>(syncContext, cancellationToken);
                    _ = await this.Read<Branding>(syncContext, cancellationToken);
                    _ = await this.Read<Module>(syncContext, cancellationToken);
                    _ = await this.Read<Dashboard>(syncContext, cancellationToken);
                    _ = await this.Read<EventHub>(syncContext, cancellationToken);
                    _ = await this.Read<PortalComponent>(syncContext, cancellationToken);
                    _ = await this.Read<PortalPage>(syncContext, cancellationToken);
                    _ = await this.Read<CustomHealthCheck>(syncContext, cancellationToken);
                    _ = await this.Read<TestFile>(syncContext, cancellationToken);
                    _ = await this.Read<AiTool>(syncContext, cancellationToken);
                    _ = await this.Read<McpServer>(syncContext, cancellationToken);
                    _ = await this.Read<HotKey>(syncContext, cancellationToken);
                    _ = await this.Read<ProtocolHandler>(syncContext, cancellationToken);
                    _ = await this.Read<FileAssociation>(syncContext, cancellationToken);
                    _ = await this.Read<SystemEvent>(syncContext, cancellationToken);

                    // Now make sure our graph is rooted, so any PowerShell functions needed are discovered
                    var settings = _configService.GetSettings();

                    // This takes the first deployment flagged as pinned, or null when none is.
                    var pinned = await _database.GetTable<Deployment>().FirstOrDefaultAsync(m => m.Pinned);

                    var rootModule = settings.Data.Module;

                    // The prefix test ignores case, and the 7 characters of "Module\" are cut off.
                    // For example, "Module\Tools" gives rootModule "Tools".
                    if (pinned != null && pinned.Name.StartsWithIgnoreCase("Module\\"))
                    {
                        rootModule = pinned.Name.Substring(7);
                    }

                    // Precedence runs from weakest to strongest: the settings module, then a
                    // pinned module deployment, then the manifest's RootModule, which overrides
                    // both.
                    if (repositoryManifest?.RootModule != null)
                    {
                        rootModule = repositoryManifest.RootModule;
                    }

                    // Root module discovery happens only on the initial full sync, using the
                    // version from settings even when the name came from a deployment or the
                    // manifest.
                    if (rootModule != null && syncContext.InitialSync && syncContext.Module == null)
                    {
                        await this.DiscoverRootModuleAsync(rootModule, settings.Data.ModuleVersion);
                    }

                    // The module queue is processed for full syncs only. A sync scoped to one
                    // module skips it.
                    if (syncContext.Module == null)
                    {
                        await this.ProcessModuleQueue(syncContext, cancellationToken);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception, cancellation included, is stored rather than thrown, so the
                // scope below is still disposed.
                deferredException = ex;
            }

            if (_endpointScope is not null)
            {
                await _endpointScope.DisposeAsync();
            }

            if (deferredException is not null)
            {
                // ExceptionDispatchInfo rethrows the original exception with its original stack
                // trace, which a plain throw of the stored exception would reset.
                ExceptionDispatchInfo.Capture(deferredException).Throw();
            }
        }
    }
}
