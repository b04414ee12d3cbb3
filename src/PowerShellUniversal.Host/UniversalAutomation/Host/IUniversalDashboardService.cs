/*
 * Declares the operations a dashboard host service offers, each taking a protocol message type:
 * endpoint execution, asset and dashboard lookup, diagnostics, session handling, state responses,
 * startup information and event unregistration.
 */
using UniversalDashboardProtocol;


namespace UniversalAutomation.Host
{
    public interface IUniversalDashboardService
    {
        executeEndpointResponse executeEndpoint(executeEndpointRequest request);
        stringMessage findAsset(stringMessage request);
        stringMessage getDashboard(getDashboardMessage request);
        diagnosticsMessage getDiagnostics(nullMessage request);
        void onDisconnect(onDisconnectMessage request);
        void requestStateResponse(requestStateResponseMessage request);
        boolMessage sessionExists(stringMessage request);
        void setSessionId(setSessionIdRequest request);
        /// <summary>
        /// StartDashboard alone takes no request message and returns nothing.
        /// </summary>
        void StartDashboard();
        void startupInfo(startupInfoMessage request);
        void unregisterEvent(unregisterEventMessage request);
    }
}
