using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    /// <summary>
    /// Contract for messages sent back to PowerShell Universal clients for a dashboard, covering
    /// websocket traffic, logging and lifecycle notices.
    /// </summary>
    [ServiceContract]
    public interface IDashboardClient
    {
        /// <summary>
        /// Sends a websocket message to all connected PowerShell Universal Clients.
        /// </summary>
        ValueTask SendWebsocket(DashboardWebsocketMessage message);

        /// <summary>
        /// Sends a websocket message to all connected PowerShell Universal Clients.
        /// </summary>
        ValueTask<StringRequest> SendWebsocketWithResult(DashboardWebsocketMessage message);

        /// <summary>
        /// Sets information about the current agent
        /// </summary>
        ValueTask SetAgentInfo(AgentInformation agentInformation);

        /// <summary>
        /// Indicates that a startup error has occured
        /// </summary>
        ValueTask StartupError(StringRequest message);
        
        /// <summary>
        /// Logs an error message
        /// </summary>
        ValueTask LogError(StringRequest logMessage);
        
        /// <summary>
        /// Logs an information message
        /// </summary>
        ValueTask LogInfo(StringRequest logMessage);
        
        /// <summary>
        /// Logs a warning message
        /// </summary>
        ValueTask LogWarning(StringRequest logMessage);

        /// <summary>
        /// Indicates that the dashboard has been started
        /// </summary>
        ValueTask StartupComplete();

        /// <summary>
        /// Indicates that a session has timed out
        /// </summary>
        ValueTask SessionTimedOut(SessionTimedOut sessionTimedOut);
    }
}
