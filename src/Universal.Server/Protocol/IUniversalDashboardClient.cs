/*
 * Declares the logging contract and the dashboard client contract, which extends it with
 * startup-error and websocket-message calls.
 */
namespace Protocol
{
	public interface IRunspaceLogger {
		void LogInfo(string message);
		void LogError(string message);
		void LogWarning(string message);
	}

	public interface IUniversalDashboardClient : IRunspaceLogger
	{
		void startupError (string error);
		void sendWebSocketMessge (UniversalDashboardProtocol.webSocketProxyMessage request);
	}
}
