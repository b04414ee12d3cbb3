/*
 * Service contract for dashboards. It fetches one by ID or all, creates, deletes, starts and stops
 * a dashboard, and lists the pages of a dashboard ID.
 */
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal.Clients;

[ServiceContract]
public interface IDashboardGrpcClient
{
    ValueTask<Dashboard> GetAsync(LongRequest id);
    ValueTask<IEnumerable<Dashboard>> GetAllAsync();
    ValueTask<Dashboard> CreateAsync(Dashboard dashboard);
    ValueTask DeleteAsync(Dashboard dashboard);
    ValueTask StartAsync(Dashboard dashboard);
    ValueTask StopAsync(Dashboard dashboard);
    ValueTask<IEnumerable<DashboardPage>> GetPagesAsync(LongRequest dashboardId);
}
