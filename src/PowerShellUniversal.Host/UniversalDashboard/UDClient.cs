/*
 * Adapts a client service stub to both the dashboard client interface and the runspace logger
 * interface by forwarding each call to the wrapped client. Plain arguments are first wrapped in
 * protocol messages: log text becomes a log message tagged with its severity, and startup error
 * text becomes a string message.
 */
using System;
using Protocol;
using UniversalDashboardProtocol.ClientService;

namespace UniversalDashboard
{
    public class UDClient : IUniversalDashboardClient, IRunspaceLogger
    {
        /// <summary>
        /// Set once by the constructor and used by every method; the class keeps no other state.
        /// </summary>
        private readonly ClientServiceClient _client;

        public UDClient(ClientServiceClient client)
        {
            _client = client;
        }

        public void LogError(string message)
        {
            _client.log(new logMessage { Type = UniversalDashboardProtocol.LogType.Error, Message = message });
        }

        public void LogInfo(string message)
        {
            _client.log(new logMessage { Type = UniversalDashboardProtocol.LogType.Info, Message = message });
        }

        public void LogWarning(string message)
        {
            _client.log(new logMessage { Type = UniversalDashboardProtocol.LogType.Warning, Message = message });
        }

        public void sendWebSocketMessge(UniversalDashboardProtocol.webSocketProxyMessage request)
        {
            // Forwards the request object as it is, with no wrapping.
            _client.sendWebSocketMessge(request);
        }

        public void startupComplete()
        {
            // The remote call takes a message argument, so an empty nullMessage is sent when there
            // is nothing to report.
            _client.startupComplete(new nullMessage());
        }

        public void startupError(string error)
        {
            _client.startupError(new stringMessage { Message = error });
        }
    }
}
