/*
 * Tracks each dashboard's runtime state on this computer: status, process id and name, start and
 * deploy times, and the deployed flag. When the persistence policy keeps dashboards in the
 * database, that state lives in DashboardRuntime rows keyed by dashboard id and this computer's
 * id. Otherwise it is written straight onto the Dashboard table. ApplyLocal overlays stored rows
 * onto loaded dashboards, UpdateLocalAsync writes the named properties, and ResetLocalAsync marks
 * everything stopped. Each call resolves services from its own scope, and the two writers share
 * one async lock.
 */
using Microsoft.Extensions.DependencyInjection;
using Nito.AsyncEx;
using PowerShellUniversal.Interfaces;

namespace PowerShellUniversal.Configuration;

[Service(typeof(IDashboardRuntimeService))]
public class DashboardRuntimeService : IDashboardRuntimeService
{
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Serializes UpdateLocalAsync and ResetLocalAsync on this instance, so a lookup followed by an
    /// insert cannot interleave with another write here; ApplyLocal only reads and does not take
    /// it.
    /// </summary>
    private readonly AsyncLock _mutationLock = new();

    public DashboardRuntimeService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public void ApplyLocal(Dashboard dashboard)
    {
        ApplyLocal(new[] { dashboard });
    }

    public void ApplyLocal(IEnumerable<Dashboard> dashboards)
    {
        using var scope = _serviceProvider.CreateScope();
        var provider = scope.ServiceProvider;
        var policy = provider.GetRequiredService<IConfigurationPersistencePolicy>();

        // With file-based persistence the runtime values already sit on the Dashboard objects, so
        // nothing is overlaid.
        if (policy.IsDatabase<Dashboard>())
        {
            var computerId = GetComputerId(provider);
            var table = provider.GetRequiredService<IDatabase>().GetTable<DashboardRuntime>();
            // Only this computer's rows are loaded; two rows with the same DashboardId would make
            // ToDictionary throw.
            var runtimeValues = table.Where(item => item.ComputerId == computerId)
                .ToArray()
                .ToDictionary(item => item.DashboardId);

            foreach (var dashboard in dashboards)
            {
                // A dashboard with no stored row still gets a new, empty DashboardRuntime applied
                // instead of being skipped.
                var runtime = runtimeValues.GetValueOrDefault(dashboard.Id) ?? new DashboardRuntime();
                runtime.ApplyTo(dashboard);
            }
        }
    }

    public async Task UpdateLocalAsync(Dashboard dashboard, params string[] properties)
    {
        using var mutation = await _mutationLock.LockAsync().ConfigureAwait(false);
        using var scope = _serviceProvider.CreateScope();
        var provider = scope.ServiceProvider;
        var database = provider.GetRequiredService<IDatabase>();
        var runtime = new DashboardRuntime();
        // Copying runs before the policy check, so an unknown property name throws before anything
        // is written, in either branch.
        CopyProperties(dashboard, runtime, properties);

        var policy = provider.GetRequiredService<IConfigurationPersistencePolicy>();
        if (!policy.IsDatabase<Dashboard>())
        {
            // Only the named columns of the Dashboard row are updated.
            await database.GetTable<Dashboard>().UpdateAsync(dashboard, properties).ConfigureAwait(false);
            return;
        }

        var computerId = GetComputerId(provider);
        var table = database.GetTable<DashboardRuntime>();
        var existing = await table.FirstOrDefaultAsync(item => item.DashboardId == dashboard.Id && item.ComputerId == computerId).ConfigureAwait(false);

        // The first update for a dashboard on this computer inserts a row holding only the named
        // properties; its other fields keep a new instance's defaults.
        if (existing is null)
        {
            runtime.DashboardId = dashboard.Id;
            runtime.ComputerId = computerId;
            await table.InsertAsync(runtime).ConfigureAwait(false);
            return;
        }

        // The loaded row is changed in place and only the named columns are written, so runtime
        // fields not named here keep their stored values.
        CopyProperties(dashboard, existing, properties);
        await table.UpdateAsync(existing, properties).ConfigureAwait(false);
    }

    public async Task ResetLocalAsync()
    {
        using var mutation = await _mutationLock.LockAsync();
        using var scope = _serviceProvider.CreateScope();
        var provider = scope.ServiceProvider;
        var database = provider.GetRequiredService<IDatabase>();

        var policy = provider.GetRequiredService<IConfigurationPersistencePolicy>();
        if (!policy.IsDatabase<Dashboard>())
        {
            // This path resets status and process fields but leaves start time, deploy time and
            // the deployed flag as they are.
            var dashs = await database.Dashboards.GetAsync();
            foreach (var dashboard in dashs)
            {
                dashboard.Status = DashboardStatus.Stopped;
                dashboard.ProcessId = 0;
                dashboard.ProcessName = null;
                await database.Dashboards.UpdateAsync(dashboard, nameof(Dashboard.Status), nameof(Dashboard.ProcessId), nameof(Dashboard.ProcessName));
            }
            return;
        }

        var computerId = GetComputerId(provider);
        var table = database.GetTable<DashboardRuntime>();
        var runtimeValues = await table.WhereAsync(item => item.ComputerId == computerId);

        // The results are materialized before the loop, so the per-row updates do not run while
        // the query is still being read.
        foreach (var runtime in runtimeValues.ToArray())
        {
            runtime.Status = DashboardStatus.Stopped;
            runtime.ProcessId = 0;
            runtime.ProcessName = null;
            runtime.StartTime = null;
            runtime.DeployTime = null;
            runtime.Deployed = false;
            await table.UpdateAsync(runtime, nameof(DashboardRuntime.Status), nameof(DashboardRuntime.ProcessId), nameof(DashboardRuntime.ProcessName), nameof(DashboardRuntime.StartTime), nameof(DashboardRuntime.DeployTime), nameof(DashboardRuntime.Deployed));
        }
    }

    private static long GetComputerId(IServiceProvider provider)
    {
        var computer = provider.GetRequiredService<IComputerService>().GetThisComputer();
        // An id of zero or less counts as unregistered; throwing here keeps rows from being read
        // or written under an invalid computer id.
        if (computer is null || computer.Id <= 0)
        {
            throw new InvalidOperationException("The current computer must be registered before accessing app runtime state.");
        }

        return computer.Id;
    }

    private static void CopyProperties(Dashboard dashboard, DashboardRuntime runtime, IEnumerable<string> properties)
    {
        foreach (var property in properties)
        {
            // Names are matched against Dashboard property names, so "Status" is copied while any
            // other name, such as "Name", throws; an empty list copies nothing.
            switch (property)
            {
                case nameof(Dashboard.Status):
                    runtime.Status = dashboard.Status;
                    break;
                case nameof(Dashboard.ProcessId):
                    runtime.ProcessId = dashboard.ProcessId;
                    break;
                case nameof(Dashboard.ProcessName):
                    runtime.ProcessName = dashboard.ProcessName;
                    break;
                case nameof(Dashboard.StartTime):
                    runtime.StartTime = dashboard.StartTime;
                    break;
                case nameof(Dashboard.DeployTime):
                    runtime.DeployTime = dashboard.DeployTime;
                    break;
                case nameof(Dashboard.Deployed):
                    runtime.Deployed = dashboard.Deployed;
                    break;
                default:
                    throw new ArgumentException($"'{property}' is not app runtime state.", nameof(properties));
            }
        }
    }
}
