/*
 * Runs a background loop that, every two seconds once startup reports Ready, brings running apps,
 * API endpoints, modules, the script content index and the published-folder snapshot in line with
 * database-managed configuration. Each pass opens a DI scope and, inside the file sync's write
 * callback, synchronizes files, reconciles modules and builds signature snapshots of apps and
 * endpoints. It then compares those snapshots with the ones kept in fields from the previous pass
 * to decide what to stop, start, refresh or re-add. The fields carry state from one pass to the
 * next, so passes must not overlap. Failures are logged, and the next tick retries the whole pass.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Interfaces;
using UniversalAutomation;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Configuration;

public class ConfigurationFileSyncWorker : BackgroundService
{
    private IConfigurationFileSync _files;
    private IStartupStateService _startup;
    private IServiceProvider _services;
    private ILogger<ConfigurationFileSyncWorker> _logger;

    /// <summary>
    /// App id mapped to the dashboard and its serialized signature from the last completed pass. It
    /// stays null until the first pass finishes, and that first pass only records snapshots instead
    /// of starting or refreshing apps.
    /// </summary>
    private Dictionary<long, (Dashboard Dashboard, string Signature)>? _apps;
    private Dictionary<long, (Endpoint Endpoint, string Signature)>? _endpoints;
    /// <summary>
    /// JSON of the published folders ordered by id. A plain string comparison against the new JSON
    /// detects folder changes.
    /// </summary>
    private string? _publishedFolders;
    /// <summary>
    /// Script path mapped to script content from the last pass, with case-insensitive keys. Used to
    /// compute removals and updates for the script content index.
    /// </summary>
    private Dictionary<string, string> _scripts;
    /// <summary>
    /// Modules that had a revision on the last successful module reconcile. Null before the first
    /// one, which counts as a module change.
    /// </summary>
    private Dictionary<long, (Module Module, string Revision)>? _modules;
    private Dictionary<long, string> _activeModules;
    /// <summary>
    /// Module id mapped to the revision whose activation failed. That module is skipped until its
    /// revision changes or it leaves the module set.
    /// </summary>
    private readonly Dictionary<long, string> _failedModules;
    /// <summary>
    /// Set whenever modules change and cleared only after both runspace pool resets finish, so a
    /// reset that throws is attempted again on the next pass.
    /// </summary>
    private bool _runspaceResetPending;

    public ConfigurationFileSyncWorker(IConfigurationFileSync files, IStartupStateService startup, IServiceProvider services, ILogger<ConfigurationFileSyncWorker> logger)
    {
        _files = files;
        _startup = startup;
        _services = services;
        _logger = logger;
        _scripts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _activeModules = new Dictionary<long, string>();
        _failedModules = new Dictionary<long, string>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When file sync is disabled, the worker ends at once and never polls.
        if (!_files.Enabled)
        {
            return;
        }

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        // On shutdown the cancelled wait throws OperationCanceledException. The catch filter below
        // lets it escape, which ends the loop.
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            // Ticks are skipped entirely until startup reaches Ready.
            if (_startup.Current.Status != StartupStateStatus.Ready)
            {
                continue;
            }

            try
            {
                await ReconcileRuntimeAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Failed to synchronize database-managed configuration files; synchronization will be retried.");
            }
        }
    }

    /// <summary>
    /// Returns the active modules and whether the module set changed. A null list means dependency
    /// validation failed, and the stored module fields are then left untouched.
    /// </summary>
    private async Task<(IReadOnlyList<Module>? ActiveModules, bool ModulesChanged)> ReconcileModulesAsync(IServiceProvider provider, CancellationToken cancellationToken)
    {
        var database = provider.GetRequiredService<IDatabase>();

        await _files.ReconcileModuleRemovalsAsync(cancellationToken).ConfigureAwait(false);
        var revisions = await _files.GetModuleRevisionsAsync(cancellationToken).ConfigureAwait(false);
        // Only database modules that the file sync reports a revision for are considered, keyed by
        // module id.
        var modules = (await database.Modules.GetAsync().ConfigureAwait(false))
            .Where(module => revisions.ContainsKey(module.Id))
            .ToDictionary(module => module.Id, module => (Module: module, Revision: revisions[module.Id]));

        // The set counts as changed if any module is new or has a different revision, if a
        // previously known module is gone, or if no snapshot exists yet. For example, a previous
        // {1:"a"} and a current {1:"b"} counts as changed.
        var moduleChanges = modules.Any(pair => _modules == null || !_modules.TryGetValue(pair.Key, out var value) || value.Revision != pair.Value.Revision)
            || (_modules ?? new Dictionary<long, (Module Module, string Revision)>()).Keys.Any(id => !modules.ContainsKey(id));

        IReadOnlyList<Module>? activeModules;
        try
        {
            activeModules = ModuleConfigService.GetActiveModules(modules.Values.Select(value => value.Module), provider.GetRequiredService<IConfigurationService>().GetSettings().Data.Module, provider.GetRequiredService<UniversalAutomation.Common.Interfaces.ILicenseService>());
        }
        catch (System.ComponentModel.DataAnnotations.ValidationException error)
        {
            _logger.LogError(error, "Cannot reconcile the managed module dependency graph; retaining module runtime state while reconciling independent resources.");
            // Returning before _modules is assigned keeps the last good snapshot as the baseline
            // for the next comparison.
            return (null, false);
        }

        var activeRevisions = activeModules.ToDictionary(module => module.Id, module => revisions[module.Id]);

        // Also flags a change when the active subset or its revisions differ, even if the stored
        // module revisions did not move.
        moduleChanges |= activeRevisions.Any(pair => !_activeModules.TryGetValue(pair.Key, out var value) || value != pair.Value) || _activeModules.Keys.Any(id => !activeRevisions.ContainsKey(id));

        // Runs on every pass. It deletes the model of any module that vanished or whose name
        // changed, using the Module object from the previous snapshot.
        foreach (var deleted in (_modules ?? new()).Where(pair => !modules.ContainsKey(pair.Key) || modules[pair.Key].Module.Name != pair.Value.Module.Name))
        {
            await provider.GetRequiredService<PowerShellUniversal.Platform.IModelService<Module>>()
                .DeleteAsync(new PowerShellUniversal.Platform.ModelOperationContext<Module>(deleted.Value.Module) { Serialize = false })
                .ConfigureAwait(false);
        }

        if (moduleChanges || _modules == null)
        {
            await ModuleConfigService.ReconcileInactiveModulesAsync(provider, cancellationToken).ConfigureAwait(false);
            // Forgets a failure once its module is gone or carries a new revision, so a replaced
            // package gets another activation attempt. ToArray copies the keys before entries are
            // removed during the loop.
            foreach (var failedId in _failedModules.Keys
                .Where(id => !modules.ContainsKey(id) || modules[id].Revision != _failedModules[id])
                .ToArray())
            {
                _failedModules.Remove(failedId);
            }

            foreach (var module in activeModules)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (_failedModules.ContainsKey(module.Id))
                {
                    continue;
                }

                try
                {
                    await provider.GetRequiredService<IUniversalConfigurationService>().SyncAsync(module, false, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // One module failing does not stop the others from syncing. Its revision is
                    // recorded so it is not retried until it changes.
                    _failedModules[module.Id] = revisions[module.Id];
                    _logger.LogError(ex, "Failed to synchronize managed module {ModuleId}; activation will be retried when its package changes.", module.Id);
                }
            }
        }

        _runspaceResetPending |= moduleChanges;
        _modules = modules;
        _activeModules = activeRevisions;
        return (activeModules, moduleChanges);
    }

    /// <summary>
    /// Running dashboards and registered endpoints are captured before the write callback. They
    /// serve later as extra candidates to stop.
    /// </summary>
    protected async Task ReconcileRuntimeAsync(CancellationToken cancellationToken)
    {
        using var scope = _services.CreateScope();
        var apps = new Dictionary<long, (Dashboard Dashboard, string Signature)>();
        var endpoints = new Dictionary<long, (Endpoint Endpoint, string Signature)>();
        var storedApps = new Dictionary<long, Dashboard>();
        var storedEndpoints = new Dictionary<long, Endpoint>();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        var dashboardManager = scope.ServiceProvider.GetRequiredService<UniversalDashboard.Interfaces.IDashboardManager>();
        var apiService = scope.ServiceProvider.GetRequiredService<UniversalAutomation.IApiService>();
        var runningDashboards = dashboardManager.GetRunningDashboards();
        var registeredEndpoints = apiService.GetRegisteredEndpoints();
        var scripts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var publishedFolders = string.Empty;
        var modulesChanged = false;
        var moduleGraphValid = false;

        // The callback assigns outer locals such as apps, endpoints, scripts and modulesChanged,
        // and every step after the call reads them.
        await _files.ExecuteWriteAsync(async () =>
        {
            await _files.SynchronizeAsync(cancellationToken).ConfigureAwait(false);
            (var activeModules, modulesChanged) = await ReconcileModulesAsync(scope.ServiceProvider, cancellationToken).ConfigureAwait(false);
            moduleGraphValid = activeModules != null;

            var appSerializer = scope.ServiceProvider.GetRequiredService<IPowerShellSerializer<Dashboard>>();
            var endpointSnapshotSerializer = scope.ServiceProvider.GetRequiredService<IPowerShellSerializer<Endpoint>>();
            var storedAppCollection = await database.Dashboards.GetAsync().ConfigureAwait(false);
            storedApps = storedAppCollection.ToDictionary(app => app.Id);
            var storedEndpointCollection = await database.GetTable<Endpoint>().GetAsync().ConfigureAwait(false);
            storedEndpoints = storedEndpointCollection.ToDictionary(endpoint => endpoint.Id);
            // Excludes the documentation app by name. Keeps editable apps with no source module,
            // plus apps whose source module is active. The signature packs the serializer output,
            // content, module content and page definitions ordered by id into one JSON string, so
            // an edit to any of them alters it.
            apps = storedApps.Values
                .Where(app => app.Name != "PowerShell Universal Apps Documentation" && ((!app.ReadOnly && string.IsNullOrWhiteSpace(app.SourceModule)) || activeModules?.Any(module => module.Name == app.SourceModule) == true))
                .ToDictionary(app => app.Id, app => (app, JsonSerializer.Serialize(new
                {
                    Dashboard = appSerializer.Serialize(new[] { app }),
                    app.Content,
                    app.ModuleContent,
                    Pages = app.Pages?.OrderBy(page => page.Id).Select(page => page.Definition ?? page.PageContent).ToArray()
                })));
            // An endpoint's signature is its serializer output followed by its script block text.
            endpoints = storedEndpoints.Values
                .Where(endpoint => (!endpoint.ReadOnly && string.IsNullOrWhiteSpace(endpoint.SourceModule)) || activeModules?.Any(module => module.Name == endpoint.SourceModule) == true)
                .ToDictionary(endpoint => endpoint.Id, endpoint => (endpoint, endpointSnapshotSerializer.Serialize(new[] { endpoint }) + endpoint.ScriptBlock));

            var folders = await database.PublishedFolders.GetAsync().ConfigureAwait(false);
            publishedFolders = JsonSerializer.Serialize(folders.OrderBy(folder => folder.Id));

            foreach (var script in await database.Scripts.GetAsync().ConfigureAwait(false))
            {
                // Only editable, module-free scripts that have a path are indexed. Keys compare
                // case-insensitively, and a later script with the same path replaces an earlier one.
                if (!script.ReadOnly && string.IsNullOrWhiteSpace(script.SourceModule) && string.IsNullOrWhiteSpace(script.Module) && !string.IsNullOrWhiteSpace(script.FullPath))
                {
                    scripts[script.FullPath] = script.Content;
                }
            }

            // Deleted paths are compared case-insensitively. Updated entries include both new
            // paths and paths whose content differs.
            var deletedScripts = _scripts.Keys.Except(scripts.Keys, StringComparer.OrdinalIgnoreCase).ToArray();
            var updatedScripts = scripts.Where(pair => !_scripts.TryGetValue(pair.Key, out var content) || content != pair.Value).ToArray();
            if (deletedScripts.Length > 0 || updatedScripts.Length > 0)
            {
                var index = scope.ServiceProvider.GetRequiredService<PowerShellUniversal.Interfaces.IScriptContentIndex>();
                foreach (var path in deletedScripts)
                {
                    index.Remove(path);
                }

                foreach (var script in updatedScripts)
                {
                    index.Update(script.Key, script.Value);
                }
            }

            // When the module graph is invalid, module-sourced apps and endpoints are dropped by
            // the filters above. Copying them back from the previous snapshot stops the removal
            // steps below from tearing them down.
            if (activeModules == null)
            {
                foreach (var preserved in (_apps ?? new()).Where(pair => !string.IsNullOrWhiteSpace(pair.Value.Dashboard.SourceModule)))
                {
                    apps.TryAdd(preserved.Key, preserved.Value);
                }

                foreach (var preserved in (_endpoints ?? new()).Where(pair => !string.IsNullOrWhiteSpace(pair.Value.Endpoint.SourceModule)))
                {
                    endpoints.TryAdd(preserved.Key, preserved.Value);
                }
            }

            return true;
        }, cancellationToken).ConfigureAwait(false);

        // The pending flag also covers modules that changed on an earlier pass whose reset threw.
        if (modulesChanged || _runspaceResetPending)
        {
            await dashboardManager.ResetRunspacePools().ConfigureAwait(false);
            await apiService.ResetRunspacePools().ConfigureAwait(false);
            _runspaceResetPending = false;
        }

        var endpointSerializer = scope.ServiceProvider.GetRequiredService<IPowerShellSerializer<Endpoint>>();
        // On the first pass _publishedFolders is null, while the new value is a string, so changed
        // starts true and the data source is always notified once.
        var changed = _publishedFolders != publishedFolders;

        // Candidates are running apps plus last-pass apps, deduplicated by id. Only editable,
        // non-module, non-documentation apps missing from the database read are considered, and
        // each is checked again by id before it is stopped.
        var dashboardsToStop = runningDashboards
            .Concat(_apps?.Values.Select(value => value.Dashboard) ?? Array.Empty<Dashboard>())
            .DistinctBy(app => app.Id)
            .Where(app => app.Name != "PowerShell Universal Apps Documentation" && !app.ReadOnly && string.IsNullOrWhiteSpace(app.SourceModule) && !storedApps.ContainsKey(app.Id))
            .ToArray();
        foreach (var running in dashboardsToStop)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var stored = await database.Dashboards.GetAsync(running.Id).ConfigureAwait(false);
            if (stored == null)
            {
                await dashboardManager.StopOnNodeAsync(running).ConfigureAwait(false);
                changed = true;
            }
        }

        // Same rule for endpoints: registered ones plus last-pass ones, stopped only when absent
        // from both the table read and the per-id lookup.
        var endpointsToStop = registeredEndpoints
            .Concat(_endpoints?.Values.Select(value => value.Endpoint) ?? Array.Empty<Endpoint>())
            .DistinctBy(endpoint => endpoint.Id)
            .Where(endpoint => !endpoint.ReadOnly && string.IsNullOrWhiteSpace(endpoint.SourceModule) && !storedEndpoints.ContainsKey(endpoint.Id))
            .ToArray();
        foreach (var running in endpointsToStop)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var stored = await database.GetTable<Endpoint>().GetAsync(running.Id).ConfigureAwait(false);
            if (stored == null)
            {
                await apiService.RemoveEndpointAsync(running).ConfigureAwait(false);
                changed = true;
            }
        }

        // Module-sourced apps present last pass but no longer selected, for instance because their
        // module became inactive, are stopped.
        var removed = (_apps ?? new()).Where(pair => !string.IsNullOrWhiteSpace(pair.Value.Dashboard.SourceModule) && !apps.ContainsKey(pair.Key)).ToArray();

        foreach (var dashboard in removed)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await dashboardManager.StopOnNodeAsync(dashboard.Value.Dashboard).ConfigureAwait(false);
            changed = true;
        }

        var removedEndpoints = (_endpoints ?? new()).Where(pair => !string.IsNullOrWhiteSpace(pair.Value.Endpoint.SourceModule) && !endpoints.ContainsKey(pair.Key)).ToArray();

        foreach (var endpoint in removedEndpoints)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await apiService.RemoveEndpointAsync(endpoint.Value.Endpoint).ConfigureAwait(false);
            changed = true;
        }

        // The first completed pass only records snapshots, so apps and endpoints already running
        // when the worker starts are not restarted or re-added.
        if (_apps == null || _endpoints == null)
        {
            if (changed)
            {
                scope.ServiceProvider.GetRequiredService<PowerShellUniversal.Interfaces.IUniversalEndpointDataSource>().NotifyChange();
            }

            _apps = apps;
            _endpoints = endpoints;
            _publishedFolders = publishedFolders;
            _scripts = scripts;
            return;
        }

        foreach (var app in apps)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // With an invalid module graph, module-sourced entries are carried-over copies and are
            // left as they are.
            if (!moduleGraphValid && !string.IsNullOrWhiteSpace(app.Value.Dashboard.SourceModule))
            {
                continue;
            }

            // A new app starts only if auto-start is enabled and no proxy exists. A changed app
            // refreshes only if AutoDeploy is set and a proxy exists. Either way the pass is
            // marked changed.
            var isNew = !_apps.TryGetValue(app.Key, out var existing);
            if (!isNew && existing.Signature == app.Value.Signature)
            {
                continue;
            }

            if (isNew && !app.Value.Dashboard.DisableAutoStart && dashboardManager.GetDashboardProxy(app.Key) == null)
            {
                await dashboardManager.StartOnNode(app.Value.Dashboard).ConfigureAwait(false);
            }
            else if (!isNew && app.Value.Dashboard.AutoDeploy && dashboardManager.GetDashboardProxy(app.Key) != null)
            {
                await dashboardManager.Refresh(app.Value.Dashboard).ConfigureAwait(false);
            }

            changed = true;
        }

        foreach (var endpoint in endpoints)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!moduleGraphValid && !string.IsNullOrWhiteSpace(endpoint.Value.Endpoint.SourceModule))
            {
                continue;
            }

            // The signature of the running endpoint is also compared. If the stored revision is
            // unchanged but the endpoint is missing (runningSignature is null) or differs, it is
            // added again.
            var runningEndpoint = apiService.GetEndpoint(endpoint.Key);
            var runningSignature = runningEndpoint == null ? null : endpointSerializer.Serialize(new[] { runningEndpoint }) + runningEndpoint.ScriptBlock;
            var revisionChanged = !_endpoints.TryGetValue(endpoint.Key, out var existing) || existing.Signature != endpoint.Value.Signature;
            if (!revisionChanged && runningSignature == endpoint.Value.Signature)
            {
                continue;
            }
            await apiService.AddEndpointAsync(endpoint.Value.Endpoint).ConfigureAwait(false);
            changed = true;
        }

        if (changed)
        {
            scope.ServiceProvider.GetRequiredService<PowerShellUniversal.Interfaces.IUniversalEndpointDataSource>().NotifyChange();
        }

        // Snapshots are committed only at the end. An exception earlier in the pass leaves the old
        // ones, so the next tick redoes the same comparisons.
        _apps = apps;
        _endpoints = endpoints;
        _publishedFolders = publishedFolders;
        _scripts = scripts;
    }
}
