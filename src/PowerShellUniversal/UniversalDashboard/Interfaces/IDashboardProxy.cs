/*
 * Declares the contract for a dashboard that runs as a child process. It covers lifecycle calls to
 * start, refresh, stop and restart the dashboard, and asynchronous requests for page content,
 * endpoint execution and registration, assets, session state, title, framework, diagnostics and
 * downloads.
 */
using System.Threading.Tasks;

namespace UniversalDashboard.Interfaces
{
    public interface IDashboardProxy : PowerShellUniversal.IChildProcess
    {
        bool IsAvailable { get; }
        Task<System.Collections.Hashtable> GetDashboard(System.Guid sessionId, string pageId, string[] roles, string appToken, System.Security.Claims.ClaimsPrincipal claimsPrincipal, string queryString, PowerShellUniversal.SecurityContext securityContext);
        Task Start(PowerShellUniversal.Dashboard fileName);
        Task Refresh(PowerShellUniversal.Dashboard fileName);
        Task Stop();

        /// <summary>
        /// Endpoint execution and registration, diagnostics and downloads return ValueTask rather
        /// than Task, so an implementation can complete synchronously without allocating a Task
        /// object.
        /// </summary>
        ValueTask<PowerShellUniversal.DashboardExecuteEndpointResponse> ExecuteEndpoint(PowerShellUniversal.DashboardExecuteEndpointRequest request);
        ValueTask RegisterEndpoint(PowerShellUniversal.RegisterEndpoint request);
        Task<string> FindAsset(string asset);
        Task RequestSessionState(string requestId, string body);
        Task<bool> SessionExists(string sessionId);
        Task SetSessionId(string connectionId, string sessionId, string pageId);
        Task<PowerShellUniversal.StringRequest> GetTitle();
        Task<string> GetFramework();
        ValueTask<PowerShellUniversal.DashboardDiagnostics> GetDiagnostics();
        ValueTask<PowerShellUniversal.SessionDownload> GetDownload(PowerShellUniversal.DashboardDownloadRequest request);

        Task RestartAsync();
    }
}
