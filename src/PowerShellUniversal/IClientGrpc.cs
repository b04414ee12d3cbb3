using ProtoBuf;
using ProtoBuf.Grpc;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    /// <summary>
    /// Contract form of IClient. Its InvokeScript takes a HostInvokeScriptRequest instead of a
    /// JobContext; keep the other members in step with IClient.
    /// </summary>
    [ServiceContract]
    public interface IClientGrpc
    {
        /// <summary>
        /// Port of the instance this client talks to.
        /// </summary>
        int InstancePort { get; }

        Task StartAsync();
        Task StopAsync();
        /// <summary>
        /// Returns the breakpoint as updated by the host.
        /// </summary>
        ValueTask<PSUBreakpoint> BreakpointHitAsync(PSUBreakpoint breakpoint);
        /// <summary>
        /// Result is wrapped in BoolRequest so it can travel as a contract message.
        /// </summary>
        ValueTask<BoolRequest> IsDebuggerAttachedAsync();
        ValueTask UpdateBreakpointAync(PSUBreakpoint breakpoint);
        ValueTask<PSUBreakpoint> GetBreakpointAsync(LongRequest id);
        /// <summary>
        /// Response wraps the result, so a lookup can report failure without throwing.
        /// </summary>
        ValueTask<Response<ExecutionEnvironment>> GetEnvironmentByName(StringRequest name);
        ValueTask<Response<EnvironmentConfig>> GetEnvironmentConfig(ExecutionEnvironment environment);
        ValueTask<Response<SecretResponse>> GetSecret(SecretRequest request);
        ValueTask<IEnumerable<ScriptParameter>> GetScriptParametersForInvocation(Script script);
        /// <summary>
        /// Takes a HostInvokeScriptRequest, where IClient takes a JobContext.
        /// </summary>
        ValueTask<InvokeScriptResponse> InvokeScript(HostInvokeScriptRequest request);
        ValueTask SetAgentInformation(AgentInformation agentInformation);
        ValueTask Log(AgentLogMessage message);
        ValueTask<WebsocketEventResponse> SendWebSocketEvent(WebsocketEvent websocketEvent);
        ValueTask SendNotification(Notification notification);
        ValueTask<Response<string>> GetTranslation(TranslationRequest request);
        ValueTask<IEnumerable<DashboardPage>> GetDashboardPages(LongRequest dashboardId);
        /// <summary>
        /// Sends an API request to be run as an endpoint and returns its response.
        /// </summary>
        ValueTask<ApiResponse> InvokeEndpointAsync(ApiRequest request);
        /// <summary>
        /// Runs a create, read, update or delete of a resource; bodies and results travel as JSON.
        /// </summary>
        ValueTask<Response<string>> ResourceRequest(ResourceRequest request);

        /// <summary>
        /// This method returns a task but does not wait for the procedure call to complete.
        /// This mean the agent can do something while the progresss is still running on the Universal Host.
        /// </summary>
        Task SendWebSocketEventVoid(WebsocketEvent websocketEvent);
    }
}
