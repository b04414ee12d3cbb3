/*
 * Runs terminal commands either in process or on a separate terminal host reached over gRPC on a
 * local port. StartAsync loads the environment's configuration and adds PSUURL and
 * PSUIntegratedPort as serialized variables. It then either builds an in-process host
 * TerminalProxy or opens a channel to localhost and pushes the configuration to the remote
 * service. The command, completion and history methods try the gRPC client first, then the
 * in-process proxy, and throw InvalidOperationException when StartAsync has set neither.
 */
using PowerShellUniversal.Host.Terminal;
using Universal.Server.Services;
using PowerShellUniversal.Services;
using ProtoBuf.Grpc.Client;
using ProtoBuf.Grpc.Configuration;
using Grpc.Core;

namespace PowerShellUniversal.Automation
{
    public class TerminalProxy : ITerminalProxy, IDisposable
    {
        private readonly ExecutionEnvironment _environment;
        private readonly IEnvironmentService _environmentService;
        private readonly IApiUrlService _apiUrlService;
        private readonly IClient _universalClient;
        private ITerminalProxy? _terminalProxy;
        private bool _disposedValue;
        private ITerminalServiceGrpc _terminalServiceClient;
        private Channel? _channel;
        /// <summary>
        /// -1 means no port, so StartAsync uses the in-process proxy. Only the port constructor
        /// replaces it.
        /// </summary>
        private readonly long _port = -1;

        public TerminalProxy(ExecutionEnvironment environment, IEnvironmentService environmentService,
            IApiUrlService apiUrlService, IClient universalClient)
        {
            _environment = environment;
            _environmentService = environmentService;
            _apiUrlService = apiUrlService;
            _universalClient = universalClient;
        }

        public TerminalProxy(int port, ExecutionEnvironment executionEnvironment,
            IEnvironmentService environmentService,
            IApiUrlService apiUrlService, IClient universalClient) : this(executionEnvironment, environmentService,
            apiUrlService, universalClient)
        {
            _port = port;
        }

        public async Task StartAsync()
        {
            var envConfig = await _environmentService.GetEnvironmentConfigAsync(null, _environment);
            // PSSerializer.Serialize turns the value into a CLIXML string, which the host can
            // deserialize back into the original object.
            envConfig.Variables.Add(new PowerShellUniversal.Variable { Name = "PSUURL", Value = System.Management.Automation.PSSerializer.Serialize(_apiUrlService.GetApiUrl()) });
            envConfig.Variables.Add(new PowerShellUniversal.Variable { Name = "PSUIntegratedPort", Value = System.Management.Automation.PSSerializer.Serialize(_universalClient.InstancePort) });

            if (_port == -1)
            {
                this._terminalProxy = new PowerShellUniversal.Host.Terminal.TerminalProxy(envConfig, _universalClient);
            }
            else
            {
                // Connects straight to localhost without TLS and bypasses any HTTP proxy. The -1
                // values lift the send and receive size limits, so large command output or history
                // is not rejected for size.
                var channel = _channel = new Channel($"localhost:{_port}", ChannelCredentials.Insecure, new[] {
                    new ChannelOption("grpc.enable_http_proxy", 0),
                    new ChannelOption("grpc.max_receive_message_length", -1),
                    new ChannelOption("grpc.max_send_message_length", -1)
                });

                var binder = BinderConfiguration.Create(binder: new UniversalServiceBinder());
                var factory = ClientFactory.Create(binder);

                _terminalServiceClient =
                    channel.CreateGrpcService<ITerminalServiceGrpc>(factory);

                // Pushes the configuration, including the two added variables, to the remote host.
                // On the gRPC path, this is the only place it is sent.
                _terminalServiceClient.SetEnvironment(envConfig).ToResult();
            }
        }

        public async Task<string> ExecuteCommandAsync(string command, string? securityContext = null,
            bool recordHistory = true)
        {
            if (this._terminalServiceClient != null)
            {
                var response = await _terminalServiceClient.ExecuteCommandAsync(new TerminalCommandRequest
                    { Command = command, SecurityContext = securityContext, RecordHistory = recordHistory });

                // A null reply from the remote host becomes an empty string. The in-process path
                // returns whatever its proxy returns.
                return response.Response ?? string.Empty;
            }

            if (_terminalProxy != null)
            {
                return await _terminalProxy.ExecuteCommandAsync(command, securityContext, recordHistory);
            }

            throw new InvalidOperationException();
        }

        public async Task<TerminalCompletion> CompleteCommandAsync(string command, int cursorPosition,
            string? securityContext = null)
        {
            if (this._terminalServiceClient != null)
            {
                var response = await _terminalServiceClient.CompleteCommandAsync(new TerminalCommandRequest
                {
                    Command = command,
                    SecurityContext = securityContext,
                    CursorPosition = cursorPosition
                });

                // Unlike ExecuteCommandAsync, a missing result is not replaced with a default
                // value; it is raised as an error.
                return response.Completion ?? throw new InvalidOperationException("Terminal host did not return cursor-aware completion.");
            }

            if (_terminalProxy != null)
            {
                return await _terminalProxy.CompleteCommandAsync(command, cursorPosition, securityContext);
            }

            throw new InvalidOperationException();
        }

        public async Task<IEnumerable<string>> GetHistory()
        {
            if (this._terminalServiceClient != null)
            {
                var history = await _terminalServiceClient.GetHistoryAsync();

                // Select is deferred, so the Value projection runs only when the caller enumerates
                // the history.
                return history.Select(m => m.Value);

            }

            if (_terminalProxy != null)
            {
                return await _terminalProxy.GetHistory();
            }

            throw new InvalidOperationException();
        }

        public async Task<IEnumerable<string>> GetCommandHistoryAsync()
        {
            if (this._terminalServiceClient != null)
            {
                var history = await _terminalServiceClient.GetCommandHistoryAsync();

                return history.Select(m => m.Value);
            }

            if (_terminalProxy != null)
            {
                return await _terminalProxy.GetCommandHistoryAsync();
            }

            throw new InvalidOperationException("Terminal is not started.");
        }

        /// <summary>
        /// _disposedValue turns repeat calls into no-ops. ShutdownAsync().Wait() blocks the calling
        /// thread until the gRPC channel has closed. The channel is null in in-process mode and the
        /// inner proxy is null in gRPC mode, so only the backend that StartAsync created is
        /// released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _terminalProxy?.Dispose();
                    _channel?.ShutdownAsync().Wait();
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
