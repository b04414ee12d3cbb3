/*
 * Contract for dashboard lifecycle: starting, stopping, restarting, refreshing and recycling
 * dashboards, starting or stopping them on a node, reading running dashboards and proxies, and
 * writing themes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PowerShellUniversal;

namespace UniversalDashboard.Interfaces
{
    public interface IDashboardManager
    {
        Task Start();

        Task StopAsync();

        IDashboardProxy GetDashboardProxy(long id);

        IReadOnlyList<Dashboard> GetRunningDashboards();

        /// <summary>
        /// Overloads of the parameterless Start and StopAsync that act on one dashboard.
        /// </summary>
        Task Start(Dashboard dashboard);

        Task StopAsync(Dashboard dashboard);

        Task Restart(Dashboard dashboard);

        /// <summary>
        /// Restarts by ExecutionEnvironment rather than by dashboard.
        /// </summary>
        Task Restart(ExecutionEnvironment environment);

        Dashboard GetDashboard(long id);

        Task Refresh(Dashboard dashboard);

        /// <summary>
        /// Takes dashboard and environment names; the overload below takes numeric ids and is
        /// marked obsolete.
        /// </summary>
        Task ReconcileRecycleSchedule(string dashboardName, string environmentName);

        [System.Obsolete("Kept so Hangfire can load jobs queued before recycle jobs were keyed by name.")]
        void ReconcileRecycleSchedule(long dashboardId, long environmentId);

        Task Recycle(string dashboardName);

        Task ResetRunspacePools();

        Task WriteTheme(Dashboard dashboard, Theme theme);

        /// <summary>
        /// Synchronous form of StopOnNodeAsync.
        /// </summary>
        void StopOnNode(Dashboard dashboard);

        Task StopOnNodeAsync(Dashboard dashboard);

        Task StartOnNode(Dashboard dashboard);

        /// <summary>
        /// Stops a dashboard by name; StartOnNodeByName below is its counterpart for starting.
        /// </summary>
        Task StopOnNodeByName(string dashboardName);

        Task StartOnNodeByName(string dashboardName);
    }
}
