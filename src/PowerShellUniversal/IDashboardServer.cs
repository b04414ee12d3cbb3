using System.ServiceModel;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PowerShellUniversal
{
    /// <summary>
    /// Defines the operations that can be performed against a PowerShell Universal Dashboard
    /// </summary>
    [ServiceContract]
    public interface IDashboardServer : IChildProcess
    {
        /// <summary>
        /// Starts the dashboard. This method will return immediately and do its work in the background.
        /// </summary>
        ValueTask StartDashboard();

        /// <summary>
        /// Returns the configuration of the dashboard.
        /// </summary>
        ValueTask<StringRequest> StartupInfo(DashboardStartup message);
        
        /// <summary>
        /// Sets the session id of the dashboard.
        /// </summary>
        ValueTask SetSessionId(DashboardSetSessionId sessionId);

        /// <summary>
        /// Sends the response to a state request.
        /// </summary>
        ValueTask RequestStateResponse(DashboardRequestStateResponse message);

        /// <summary>
        /// Gets the dashboard
        /// </summary>
        ValueTask<StringRequest> GetDashboard(DashboardInfo message);

        /// <summary>
        /// Executes an endpoint in the target dashboard
        /// </summary>
        ValueTask<DashboardExecuteEndpointResponse> ExecuteEndpoint(DashboardExecuteEndpointRequest request);

        /// <summary>
        /// Finds a local asset that contains the URL in the base path (assets, pages, etc.)
        /// </summary>
        ValueTask<StringRequest> FindAsset(StringRequest message);

        /// <summary>
        /// Checks if the session exist in the current dash
        /// </summary>
        ValueTask<BoolRequest> SessionExists(StringRequest id);

        /// <summary>
        /// Gets dashboard diagnostic data
        /// </summary>
        ValueTask<DashboardDiagnostics> GetDiagnostics();

        /// <summary>
        /// Gets the current startup error as a string
        /// </summary>
        ValueTask<StringRequest> GetStartupError();

        /// <summary>
        /// Gets the title of the dashboard
        /// </summary>
        ValueTask<StringRequest> GetTitle();

        /// <summary>
        /// Gets the framework used by the dashboard
        /// </summary>
        ValueTask<StringRequest> GetFramework();

        /// <summary>
        /// Registers an endpoint
        /// </summary>
        ValueTask RegisterEndpoint(RegisterEndpoint request);


        /// <summary>
        /// Shuts down the dashboard to release ports and process resources
        /// </summary>
        ValueTask ShutdownAsync(System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets a download response for the provided download
        /// </summary>
        ValueTask<SessionDownload> GetDownload(DashboardDownloadRequest request);
    }
}
