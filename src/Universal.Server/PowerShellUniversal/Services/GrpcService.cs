/*
 * Hosts a local gRPC server for this process and opens a client channel to an agent. The agent's
 * port comes from the agent itself. Start serves a code-first service on a port the OS picks and
 * returns that port. SetAgentInformationAsync stores the agent's port and signals
 * _agentReadyEvent. WaitForAgentInformation blocks on that event, so CreateClient should run only
 * after it returns true; otherwise the channel targets port 0.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using ProtoBuf.Grpc.Client;
using ProtoBuf.Grpc.Configuration;
using ProtoBuf.Grpc.Server;
using System.Threading;

namespace PowerShellUniversal.Services
{
    public class GrpcService
    {
        private ILogger _logger;
        private ILoggerFactory _loggerFactory;

        public GrpcService(ILogger logger, ILoggerFactory loggerFactory, IDatabase database)
        {
            _logger = logger;
            _loggerFactory = loggerFactory;
            _agentReadyEvent = new AutoResetEvent(false);
        }

        private Server _server;
        private GrpcChannel _channel;
        private int _agentPort;
        /// <summary>
        /// An auto-reset event: one Set releases one WaitOne. A Set that arrives before anyone
        /// waits stays signaled until the next wait consumes it.
        /// </summary>
        private readonly AutoResetEvent _agentReadyEvent;

        public int Start<T>(T service) where T : class
        {
            var clientFactory = ClientFactory.Create(BinderConfiguration.Create(binder: new UniversalServiceBinder()));

            _server = new Server(new ChannelOption[]
            {
                new ("grpc.max_receive_message_length", -1),
                new ("grpc.max_send_message_length", -1)
            })
            {
                // Port 0 asks the OS for a free port, and the server binds only on localhost.
                Ports = { new ServerPort("localhost", 0, ServerCredentials.Insecure) }
            };

            try
            {
                // If registration throws, the error is logged and the server still starts without
                // the service.
                _server.Services.AddCodeFirst(service, (BinderConfiguration)clientFactory);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to add code first service.");
            }

            _server.Start();

            // BoundPort holds the port actually assigned in place of the requested 0.
            return _server.Ports.First().BoundPort;
        }

        public T CreateClient<T>() where T : class
        {
            var clientFactory = ClientFactory.Create(BinderConfiguration.Create(binder: new UniversalServiceBinder()));

            var httpClient = new HttpClient(new HttpClientHandler()
            {
                UseProxy = false
            });
            // The long timeout keeps long-running calls from hitting HttpClient's default
            // 100-second limit.
            httpClient.Timeout = TimeSpan.FromHours(24);

            // Each call replaces _channel with a new plaintext HTTP channel to the agent's current
            // port.
            _channel = GrpcChannel.ForAddress($"http://localhost:{_agentPort}", new GrpcChannelOptions
            {
                LoggerFactory = _loggerFactory,
                MaxReceiveMessageSize = Int32.MaxValue,
                MaxSendMessageSize = Int32.MaxValue,
                HttpClient = httpClient,
                DisposeHttpClient = true
            });

            return _channel.CreateGrpcService<T>(clientFactory);
        }

        public bool WaitForAgentInformation(int timeout = 5000)
        {
            // Returns false after the timeout, 5000 ms by default, if no agent information has
            // arrived.
            if (!_agentReadyEvent.WaitOne(timeout))
            {
                _logger.LogError("Agent information was not received.");
                return false;
            }

            return true;
        }

        public async Task SetAgentInformationAsync(AgentInformation agentInformation)
        {
            await Task.CompletedTask;
            _logger.LogInformation("Received agent information on port {Port}", agentInformation.Port);
            _agentPort = agentInformation.Port;
            _agentReadyEvent.Set();
        }

        public async Task StopAsync()
        {
            try
            {
                // Does nothing if Start never ran. Shutdown failures are logged only at debug
                // level.
                if (_server is not null)
                    await _server.ShutdownAsync();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to shutdown server.");
            }
        }
    }
}
