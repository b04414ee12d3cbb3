/*
 * Wraps a terminal either as an in-process TerminalService or as a gRPC client to a terminal
 * process listening on localhost at a given port. Which mode applies depends on the constructor
 * used. StartAsync must run before ExecuteCommandAsync, because it loads the environment
 * configuration and creates the service or channel that commands are routed to.
 */
using System;
using System.Threading.Tasks;
using Grpc.Core;
using ProtoBuf.Grpc.Client;
using PowerShellUniversal.Host.Terminal;
using UniversalAutomation;

namespace PowerShellUniversal.Services.Terminals
{
    public class TerminalProxy : ITerminalService, IDisposable
    {
        ITerminalService _terminalService;
        bool disposedValue;
        ITerminalServiceGrpc _terminalServiceClient;
        ExecutionEnvironment _environment;
        Universal.Server.Services.IEnvironmentService _environmentService;
        /// <summary>
        /// A value of -1 marks in-process mode, and only the port constructor overwrites it.
        /// </summary>
        long _port = -1;
        IClient _universalClient;
        Channel _channel;

        public TerminalProxy(ExecutionEnvironment environment, Universal.Server.Services.IEnvironmentService environmentService, IClient universalClient)
        {
            _environment = environment;
            _environmentService = environmentService;
            _universalClient = universalClient;
        }

        /// <summary>
        /// The int port is stored in the long field, so any real port differs from the -1 marker.
        /// </summary>
        public TerminalProxy(int port, ExecutionEnvironment executionEnvironment, Universal.Server.Services.IEnvironmentService environmentService)
        {
            _port = port;
            _environment = executionEnvironment;
            _environmentService = environmentService;
        }

        public async Task StartAsync()
        {
            var environment = await _environmentService.GetEnvironmentConfigAsync(null, _environment);

            if (_port == -1)
            {
                _terminalService = new TerminalService(environment, _universalClient);
            }
            else
            {
                // This is a plain-text channel to localhost. The -1 options lift gRPC's receive
                // and send message size limits, so large command output is not rejected.
                _channel = new Channel($"localhost:{_port}", ChannelCredentials.Insecure, new[]{new ChannelOption("grpc.max_receive_message_length", -1),
                            new ChannelOption("grpc.max_send_message_length", -1)});

                _terminalServiceClient = _channel.CreateGrpcService<ITerminalServiceGrpc>();

                // Sends the environment configuration to the remote terminal before any command
                // reaches it.
                _terminalServiceClient.SetEnvironment(environment).ToResult();
            }
        }

        public async Task<string> ExecuteCommandAsync(string command)
        {
            // The gRPC client is only set in port mode, so its presence decides where the command
            // goes.
            if (_terminalServiceClient != null)
            {
                var response = await _terminalServiceClient.ExecuteCommandAsync(new TerminalCommandRequest { Command = command });
                return response.Response;
            }
            else
            {
                return await _terminalService.ExecuteCommandAsync(command);
            }
        }

        /// <summary>
        /// The in-process service is disposed and the gRPC channel is shut down; the
        /// child process is stopped by TerminalManager.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing after the first.
            if (!disposedValue)
            {
                if (disposing)
                {
                    ((IDisposable)_terminalService)?.Dispose();
                    _channel?.ShutdownAsync().Wait();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
