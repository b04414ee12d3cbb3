/*
 * Builds an IClient whose calls go over gRPC to a local port, using protobuf-net's code-first
 * client generation. GetClient opens a single gRPC Core channel for the port and creates an
 * IClientGrpc proxy on it. It hands the channel, proxy and client factory to
 * ClientServiceRedirect. That class implements IClient by forwarding each call to the proxy.
 * Through IClientServiceProvider, it can also build proxies for other service contracts on the
 * same channel.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Grpc.Core;
using PowerShellUniversal.Services;
using ProtoBuf.Grpc.Client;
using ProtoBuf.Grpc.Configuration;

namespace PowerShellUniversal
{
    public class GrpcUniversalClient 
    {
        /// <summary>
        /// Each call creates a new channel, factory and proxy, so two calls for the same port give
        /// two independent connections rather than a shared one.
        /// </summary>
        public static IClient GetClient(int port)
        {
            // Channel options turn off HTTP proxy lookup, and set -1 for both message size limits,
            // which gRPC Core treats as unlimited; large payloads such as script output are not
            // cut off by the default receive cap.
            var channel = new Channel(PowerShellUniversal.Services.GrpcLoopbackTarget.ForGrpcCore(port), ChannelCredentials.Insecure, new[]
            {
                        new ChannelOption("grpc.enable_http_proxy", 0),
                        new ChannelOption("grpc.max_receive_message_length", -1),
                        new ChannelOption("grpc.max_send_message_length", -1),
            });

            // A default BinderConfiguration makes the factory use protobuf-net's standard contract
            // and marshaller rules; the server must use matching contracts for calls to bind.
            var clientFactory = ClientFactory.Create(BinderConfiguration.Create());

            // Generates a proxy whose methods map onto gRPC calls over the channel above.
            var grpcService = GrpcClientFactory.CreateGrpcService<IClientGrpc>(
                channel,
                clientFactory);

            // The channel and factory are kept along with the proxy so that GetService can later
            // create more proxies over the same connection.
            return new ClientServiceRedirect(channel, grpcService, clientFactory, port);
        }
    }

    /// <summary>
    /// Forwards each IClient member to the generated gRPC proxy, mostly unchanged, and records the
    /// port it was created for.
    /// </summary>
    public class ClientServiceRedirect : IClient, IClientServiceProvider
    {
        private Grpc.Core.Channel channel;
        private IClientGrpc client;
        private ProtoBuf.Grpc.Configuration.ClientFactory clientFactory;

        public ClientServiceRedirect(Grpc.Core.Channel channel, IClientGrpc client, ProtoBuf.Grpc.Configuration.ClientFactory clientFactory, int port)
        {
            this.channel = channel;
            this.client = client;
            this.clientFactory = clientFactory;
            InstancePort = port;
        }

        public async Task StartAsync()
        {
            await client.StartAsync();
        }

        public async Task StopAsync()
        {
            await client.StopAsync();
        }

        public async ValueTask<PSUBreakpoint?> BreakpointHitAsync(PSUBreakpoint breakpoint)
        {
            return await client.BreakpointHitAsync(breakpoint);
        }

        public async ValueTask<BoolRequest> IsDebuggerAttachedAsync()
        {
            return await client.IsDebuggerAttachedAsync();
        }

        public async ValueTask UpdateBreakpointAync(PSUBreakpoint breakpoint)
        {
            await client.UpdateBreakpointAync(breakpoint);
        }

        public async ValueTask<PSUBreakpoint?> GetBreakpointAsync(LongRequest id)
        {
            return await client.GetBreakpointAsync(id);
        }

        public async ValueTask<Response<ExecutionEnvironment?>> GetEnvironmentByName(StringRequest name)
        {
            return await client.GetEnvironmentByName(name);
        }

        public async ValueTask<Response<EnvironmentConfig?>> GetEnvironmentConfig(ExecutionEnvironment environment)
        {
            return await client.GetEnvironmentConfig(environment);
        }

        public async ValueTask<Response<SecretResponse?>> GetSecret(SecretRequest request)
        {
            return await client.GetSecret(request);
        }

        /// <summary>
        /// The proxy's ValueTask is returned without awaiting, so any failure from the call
        /// surfaces when the caller awaits it; like any ValueTask, it should be awaited only once.
        /// </summary>
        public ValueTask<IEnumerable<ScriptParameter>?> GetScriptParametersForInvocation(Script script)
        {
            return client.GetScriptParametersForInvocation(script);
        }

        public async ValueTask<InvokeScriptResponse> InvokeScript(JobContext jobContext)
        {
            // The JobContext is mapped to the wire request here. The security context id falls
            // back to the nested SecurityContext's Id when SecurityContextId is null; when both
            // are missing, the id sent is null.
            return await client.InvokeScript(new HostInvokeScriptRequest
            {
                Request = JobInvocationRequestMapper.ToInvokeScriptRequest(jobContext),
                SecurityContextId = jobContext.SecurityContextId ?? jobContext.SecurityContext?.Id,
            });
        }

        public async ValueTask SetAgentInformation(AgentInformation agentInformation)
        {
            await client.SetAgentInformation(agentInformation);
        }

        public async ValueTask Log(AgentLogMessage message)
        {
            await client.Log(message);
        }

        public async ValueTask<WebsocketEventResponse?> SendWebSocketEvent(WebsocketEvent websocketEvent)
        {
            return await client.SendWebSocketEvent(websocketEvent);
        }

        public async ValueTask SendNotification(Notification notification)
        {
            await client.SendNotification(notification);
        }

        public async ValueTask<Response<string?>> GetTranslation(TranslationRequest request)
        {
            return await client.GetTranslation(request);
        }

        public async ValueTask<IEnumerable<DashboardPage>?> GetDashboardPages(LongRequest dashboardId)
        {
            return await client.GetDashboardPages(dashboardId);
        }

        public async ValueTask<Response<string?>> ResourceRequest(ResourceRequest request)
        {
            return await client.ResourceRequest(request);
        }

        public async ValueTask<ApiResponse?> InvokeEndpointAsync(ApiRequest request)
        {
            return await client.InvokeEndpointAsync(request);
        }

        public async Task SendWebSocketEventVoid(WebsocketEvent websocketEvent)
        {
            await client.SendWebSocketEventVoid(websocketEvent);
        }

        public int InstancePort {get; }

        /// <summary>
        /// Each call generates a fresh proxy for contract T on the shared channel and factory, so
        /// callers that need one repeatedly should keep the returned instance.
        /// </summary>
        public T GetService<T>() where T : class
        {
            return ProtoBuf.Grpc.Client.GrpcClientFactory.CreateGrpcService<T>(channel, clientFactory);
        }
    }
}
