/*
 * Hosts one end of a two-way gRPC link with a separately started API process and forwards API
 * calls to it. StartAsync opens a local gRPC server on a free port and serves this object as
 * IAgent on it. It then launches the child process with that port and waits until the child calls
 * SetAgentInformation with a port of its own. Only then does it open a client channel back to the
 * child, send it the environment configuration and keep the proxy in _client. Most request methods
 * forward to _client, and StopAsync shuts down the server and channel and kills the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using ProtoBuf.Grpc.Client;
using ProtoBuf.Grpc.Server;
using PowerShellUniversal;
using UniversalAutomation;
using IApiProxy = PowerShellUniversal.IApiProxy;
using Endpoint = PowerShellUniversal.Endpoint;

namespace Universal.Server.Services
{
    public class ApiGrpc : IAgent, IApiProxy, IChildProcess
    {
        private readonly IJobProcessManager _jobProcess;
        private readonly IDatabase _database;
        private readonly ILogger _logger;
        private readonly IEnvironmentService _environmentService;
        private readonly IApiService _apiService;
        private readonly ILoggerFactory _loggerFactory;
        private readonly IProcessManagerFactory _processManagerFactory;

        private ChildProcess _process;
        private IApiProxy _client;
        private Grpc.Core.Server _server;
        /// <summary>
        /// Signalled by SetAgentInformation; StartAsync blocks on it for up to 30 seconds before it
        /// connects to _agentPort.
        /// </summary>
        private ManualResetEvent _portSet;
        /// <summary>
        /// Port the child process reports for its own gRPC server. SetAgentInformation writes it,
        /// and StartAsync reads it to build the channel address.
        /// </summary>
        private int _agentPort;
        private GrpcChannel _channel;

        public ApiGrpc(IJobProcessManager jobProcessManager,
                        IDatabase database,
                        ILogger logger,
                        IEnvironmentService environmentService,
                        IApiService apiService,
                        ILoggerFactory loggerFactory,
                        IProcessManagerFactory processManagerFactory)
        {
            this._jobProcess = jobProcessManager;
            this._database = database;
            this._logger = logger;
            this._environmentService = environmentService;
            this._apiService = apiService;
            this._loggerFactory = loggerFactory;
            this._processManagerFactory = processManagerFactory;
            // A single permit, so concurrent StartAsync calls run their startup one after another.
            this._semaphore = new SemaphoreSlim(1, 1);
        }

        public long EnvironmentId { get; set; }
        private readonly SemaphoreSlim _semaphore;

        public async Task StartAsync(ExecutionEnvironment environment, Variable credential)
        {
            try
            {
                // Set before the semaphore is taken. Restart later reads it to look up the
                // environment again.
                this.EnvironmentId = environment.Id;
                await _semaphore.WaitAsync();
                this._portSet = new ManualResetEvent(false);
                this._server = new Grpc.Core.Server(new ChannelOption[] {
                                        new ChannelOption("grpc.max_receive_message_length", Int32.MaxValue),  // 2 GB
                                        new ChannelOption("grpc.max_send_message_length", Int32.MaxValue)  // 2 GB
                                    })
                {
                    // Port 0 lets the operating system choose a free port; the bound port is read
                    // back from Ports after Start and passed to the child process.
                    Ports = { new ServerPort("localhost", 0, ServerCredentials.Insecure) },
                };
                // Registers this object's IAgent members, such as SetAgentInformation and Log, as
                // code-first gRPC services so the child can call back into the server.
                this._server.Services.AddCodeFirst((IAgent)this);
                this._server.Start();

                // Polls once a second until at least one execution environment exists in the
                // database. Thread.Sleep blocks the thread while the semaphore is held.
                while (!(await this._database.ExecutionEnvironments.GetAsync()).Any())
                {
                    Thread.Sleep(1000);
                }

                this._process = _jobProcess.StartApiProxy(this._server.Ports.First().BoundPort,  environment, credential);
                // Registers this instance with the factory under the child's process ID.
                this._processManagerFactory.Register(this._process.ProcessId, this);
                // An immediate exit is raised as an exception; the finally block still releases
                // the semaphore.
                if (this._jobProcess.HasExited(this._process))
                {
                    throw new Exception("API process has exited.");
                }
                // If the child does not report its port within 30 seconds, the method logs and
                // returns without creating a channel or client in this call.
                if (!this._portSet.WaitOne(30000))
                {
                    this._logger.LogError("API process did not start in 30 seconds.");
                    return;
                }

                var settings = this._database.Settings.FirstOrDefault();
                // A custom HttpClient with a 24-hour timeout and an empty WebProxy is built only
                // when no proxy URI is set. Otherwise null is passed and the channel supplies its
                // own client.
                var httpClient = settings?.ProxyUri == null
                    ? new HttpClient(new HttpClientHandler
                    {
                        Proxy = new WebProxy
                        {

                        },
                    })
                    {
                        Timeout = TimeSpan.FromHours(24)
                    }
                    : null;

                // The channel targets the port the child reported, not the port of this object's
                // own server.
                this._channel = GrpcChannel.ForAddress($"http://localhost:{this._agentPort}", new GrpcChannelOptions()
                {
                    LoggerFactory = this._loggerFactory,
                    MaxReceiveMessageSize = Int32.MaxValue,  // 2 GB
                    MaxSendMessageSize = Int32.MaxValue,  // 2 GB
                    HttpClient = httpClient
                });
                this._client = GrpcClientFactory.CreateGrpcService<IApiProxy>(this._channel);
                var config = await _environmentService.GetEnvironmentConfigAsync(String.Empty, environment);

                var result = await this._client.SetEnvironment(config);
                // A non-empty result is an error message from the child. It is logged and startup
                // ends, but _client stays assigned.
                if (!String.IsNullOrEmpty(result.Value))
                {
                    this._logger.LogError(result.Value);
                    return;
                }
            }
            finally
            {
                // Runs on every exit path, including the early returns and thrown exceptions.
                _semaphore.Release();
            }
        }

        public async ValueTask<StringRequest> SetEnvironment(EnvironmentConfig environmentConfig)
        {
            return await this._client.SetEnvironment(environmentConfig);
        }

        public async Task StopAsync()
        {
            try
            {
                // A failed server shutdown skips the channel shutdown, but the process is still
                // killed.
                await this._server.ShutdownAsync();
                // _channel is still null when startup ended before connecting to the child.
                if (this._channel != null) await this._channel.ShutdownAsync();
            }
            catch (Exception ex)
            {
                // Errors here don't really matter
                this._logger.LogDebug(ex, "Error stopping API process.");
            }
            finally
            {
                // Runs even when a shutdown call threw, so the child process is always killed and
                // the reference cleared.
                this._jobProcess.Kill(this._process);
                this._process = null;
            }
        }

        /// <summary>
        /// Called by the child over gRPC once its own server is listening. The port must be stored
        /// before the event is set, because StartAsync reads it as soon as it wakes.
        /// </summary>
        public async ValueTask SetAgentInformation(AgentInformation agentInformation)
        {
            await Task.CompletedTask;
            this._agentPort = agentInformation.Port;
            this._portSet.Set();
        }

        public async ValueTask Log(AgentLogMessage logMessage)
        {
            await Task.CompletedTask;

            // Any level other than these four is dropped without being logged.
            switch (logMessage.Level)
            {
                case AgentLogLevel.Error:
                    this._logger.LogError(logMessage.Message);
                    break;
                case AgentLogLevel.Warning:
                    this._logger.LogWarning(logMessage.Message);
                    break;
                case AgentLogLevel.Information:
                    this._logger.LogInformation(logMessage.Message);
                    break;
                case AgentLogLevel.Debug:
                    this._logger.LogDebug(logMessage.Message);
                    break;
            }
        }

        public async ValueTask<ApiResponse> ExecuteAsync(ApiRequest request, System.Threading.CancellationToken cancellationToken)
        {
            // Returned as a response rather than thrown, so HTTP callers get status 500 with this
            // message.
            if (this._client is null)
            {
                return new ApiResponse
                {
                    Body = "API environment is not running! Please ensure your environment is configured correctly.",
                    StatusCode = 500
                };
            }

            return await this._client.ExecuteAsync(request, cancellationToken);
        }

        public async ValueTask AddEndpointAsync(Endpoint callback)
        {
            if (this._client is null)
            {
                throw new Exception("API environment is not running! Please ensure your environment is configured correctly.");
            }
            await this._client.AddEndpointAsync(callback);
        }

        public async ValueTask RemoveEndpointAsync(Endpoint endpoint)
        {
            if (this._client is null)
            {
                throw new Exception("API environment is not running! Please ensure your environment is configured correctly.");
            }
            await this._client.RemoveEndpointAsync(endpoint);
        }

        public async ValueTask<List<ChildRunspace>> GetRunspaces()
        {
            return await this._client.GetRunspaces();
        }

        public async ValueTask<List<ChildProcessAssembly>> GetAssemblies()
        {
            return await this._client.GetAssemblies();
        }

        public void Restart()
        {
            // Looks the environment up by EnvironmentId. The restart task is not awaited, so
            // Restart returns before the restart finishes.
            var environment = this._database.ExecutionEnvironments.Get(this.EnvironmentId);

            this._apiService.RestartAsync(environment);
        }

        public async ValueTask ResetRunspacePool()
        {
            await this._client.ResetRunspacePool();
        }

        public async ValueTask<BoolRequest> IsRunspacePoolExhaustedAsync(CancellationToken cancellationToken)
        {
            // With no client, this returns a default BoolRequest, whose Value is that type's
            // default.
            return this._client is null ? new BoolRequest() : await this._client.IsRunspacePoolExhaustedAsync(cancellationToken);
        }
    }
}
