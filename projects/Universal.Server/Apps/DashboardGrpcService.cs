using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Clients;
using PowerShellUniversal.Platform;
using UniversalDashboard.Interfaces;

namespace Universal.Server.Apps;

/// <summary>
/// The apps as the module's app cmdlets (New-, Get-, Remove-, Start-, Stop-PSUApp,
/// Get-PSUAppPage) reach them: the app model service for the stored apps, the app manager for
/// this node's running state.
/// </summary>
[Service(typeof(IDashboardGrpcClient), ServiceLifetime.Transient, true)]
public class DashboardGrpcService : IDashboardGrpcClient
{
    private readonly IModelService<Dashboard> _dashboards;
    private readonly IDashboardManager _manager;
    private readonly IDatabase _database;

    public DashboardGrpcService(IModelService<Dashboard> dashboards, IDashboardManager manager, IDatabase database)
    {
        _dashboards = dashboards;
        _manager = manager;
        _database = database;
    }

    [Permission("apps", "read")]
    public async ValueTask<Dashboard> GetAsync(LongRequest id)
    {
        var dashboard = await _dashboards.Get(id);
        return dashboard == null ? null : _manager.GetDashboard(dashboard.Id) ?? dashboard;
    }

    [Permission("apps", "read")]
    public async ValueTask<IEnumerable<Dashboard>> GetAllAsync()
    {
        return (await _dashboards.GetAll()).Select(m => _manager.GetDashboard(m.Id) ?? m).ToList();
    }

    [Permission("apps", "create")]
    public async ValueTask<Dashboard> CreateAsync(Dashboard dashboard)
    {
        return await _dashboards.CreateAsync(new ModelOperationContext<Dashboard>(dashboard) { Serialize = true });
    }

    [Permission("apps", "delete")]
    public async ValueTask DeleteAsync(Dashboard dashboard)
    {
        await _dashboards.DeleteAsync(new ModelOperationContext<Dashboard>(await _dashboards.Get(new LongRequest(dashboard.Id)) ?? dashboard) { Serialize = true });
    }

    [Permission("apps", "execute")]
    public async ValueTask StartAsync(Dashboard dashboard)
    {
        await _manager.Start(dashboard);
    }

    [Permission("apps", "execute")]
    public async ValueTask StopAsync(Dashboard dashboard)
    {
        await _manager.StopAsync(dashboard);
    }

    [Permission("apps", "read")]
    public async ValueTask<IEnumerable<DashboardPage>> GetPagesAsync(LongRequest dashboardId)
    {
        var id = (long)dashboardId;
        return (await _database.GetTable<DashboardPage>().WhereAsync(m => m.DashboardId == id)).ToList();
    }
}
