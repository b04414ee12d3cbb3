/*
 * Loads the server's configuration in a fixed order of types, then settles which root module to
 * load. SyncWithDatabase holds endpoint change notifications back for the whole run and fills in a
 * missing root path from settings. It pulls files through the configuration file sync when that is
 * enabled, and runs the initialization script on the first sync only. It then reads each
 * configuration type in turn, installing required modules between settings and middleware. Finally
 * it picks a root module name, discovers that module on an initial full sync, and drains the
 * module queue unless the sync is scoped to one module.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Models.Testing;
using PowerShellUniversal.Models.Workflows;

namespace UniversalAutomation.Services
{
    public partial class UniversalConfigurationService : IUniversalConfigurationService
    {
        public async Task SyncWithDatabase(SyncContext syncContext, CancellationToken cancellationToken = default)
        {
            // The deferral is disposed when the method exits, including on an exception, so
            // endpoint changes from every Read below are applied together afterwards.
            await using var _ = _configService.DeferEndpointChanges(syncContext.Statuses);

            using var systemScope = LogContext.SystemScope();
            using var feature = LogContext.Feature("Configuration");

            // A root path supplied by the caller is kept; only a null one falls back to the
            // configured setting.
            if (syncContext.RootPath == null)
            {
                syncContext.RootPath = _configService.GetSetting(ConfigurationSetting.RootPath);
            }

            var filesync = _serviceProvider.GetRequiredService<IConfigurationFileSync>();
            if (filesync.Enabled)
            {
                // Runs before any Read call, so the reads in this run come after the file
                // synchronization.
                await filesync.SynchronizeAsync(cancellationToken);
            }

            if (syncContext.InitialSync)
            {
                RunInitializationScript();
            }

            await Read<Vault>(syncContext, cancellationToken);
            await Read<LoggingTarget>(syncContext, cancellationToken);
            await Read<Tag>(syncContext, cancellationToken);
            await Read<Variable>(syncContext, cancellationToken);
            await Read<Translation>(syncContext, cancellationToken);
            await Read<Settings>(syncContext, cancellationToken);
            // The repository manifest is fetched only for a full sync. When the sync targets a
            // single module, null is passed on instead.
            var manifest = syncContext.Module == null ? _repositoryManifest.GetRepositoryManifest() : null;
            // Sits after Settings and before PowerShellMiddleware in the read order, so moving it
            // changes which types are read before module installation.
            await EnsureRequiredModulesInstalledAsync(manifest, cancellationToken);
            await Read<PowerShellMiddleware>(syncContext, cancellationToken);
            await Read<License>(syncContext, cancellationToken);
            await Read<Role>(syncContext, cancellationToken);
            await Read<ExecutionEnvironment>(syncContext, cancellationToken);
            await Read<Folder>(syncContext, cancellationToken);
            await Read<Script>(syncContext, cancellationToken);
            await Read<AuthenticationMethod>(syncContext, cancellationToken);
            await Read<EndpointDocumentation>(syncContext, cancellationToken);
            await Read<ComputerGroup>(syncContext, cancellationToken);
            await Read<Endpoint>(syncContext, cancellationToken);
            await Read<AiAgent>(syncContext, cancellationToken);
            await Read<Workflow>(syncContext, cancellationToken);
            await Read<Schedule>(syncContext, cancellationToken);
            await Read<PublishedFolder>(syncContext, cancellationToken);
            await Read<RateLimitRule>(syncContext, cancellationToken);
            await Read<Trigger>(syncContext, cancellationToken);
            await Read<Terminal>(syncContext, cancellationToken);
            await Read<Notebook>(syncContext, cancellationToken);
            await Read<Branding>(syncContext, cancellationToken);
            await Read<Module>(syncContext, cancellationToken);
            await Read<Dashboard>(syncContext, cancellationToken);
            await Read<EventHub>(syncContext, cancellationToken);
            await Read<PortalComponent>(syncContext, cancellationToken);
            await Read<PortalPage>(syncContext, cancellationToken);
            await Read<CustomHealthCheck>(syncContext, cancellationToken);
            await Read<TestFile>(syncContext, cancellationToken);
            await Read<AiTool>(syncContext, cancellationToken);
            await Read<McpServer>(syncContext, cancellationToken);

            var settings = _configService.GetSettings();
            var pinnedDeployment = await _database.GetTable<Deployment>().FirstOrDefaultAsync(m => m.Pinned);
            var moduleName = settings.Data.Module;
            // The root module name follows a precedence: the settings value, then a pinned
            // "Module\" deployment, then the manifest. For example, "Module\Tools" yields "Tools"
            // because Substring(7) strips the seven-character prefix.
            if (pinnedDeployment is not null && pinnedDeployment.Name.StartsWithIgnoreCase("Module\\"))
            {
                moduleName = pinnedDeployment.Name.Substring(7);
            }
            // The manifest is null for module-scoped syncs, so this override only applies to full
            // syncs.
            if (manifest?.RootModule != null)
            {
                moduleName = manifest.RootModule;
            }

            // Discovery happens only on the first, unscoped sync, and only when some source
            // supplied a name.
            if (moduleName is not null && syncContext.InitialSync && syncContext.Module == null)
            {
                await DiscoverRootModuleAsync(moduleName, settings.Data.ModuleVersion);
            }

            // The queue is drained only on full syncs. A module-scoped sync leaves it untouched.
            if (syncContext.Module == null)
            {
                await ProcessModuleQueue(syncContext);
            }
        }
    }
}
