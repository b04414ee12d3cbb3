/*
 * Runs API endpoints in a separate child process and talks to it over gRPC in both directions.
 * StartAsync opens a local gRPC server that exposes this object as IAgent on a port chosen by the
 * OS. It then starts the child process with that port and waits until the child calls
 * SetAgentInformation with its own port. After that it opens a channel back to the child, builds
 * an IApiProxy client on it, and sends the environment configuration. Later calls such as
 * ExecuteAsync, AddEndpointAsync and RemoveEndpointAsync are passed to that client. The fields
 * _portSet, _agentPort, _client, _channel and _process carry this state between the calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Grpc.Net.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ProtoBuf;
using ProtoBuf.Grpc;
using ProtoBuf.Grpc.Client;
using ProtoBuf.Grpc.Server;
using UniversalAutomation;
using PowerShellUniversal;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging.Abstractions;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Serilog;
using System.Threading.Channels;
using System.Runtime.ExceptionServices;

namespace Universal.Server.Services
{ 
    public class ApiGrpc : IAgent, IApiProxy, IChildProcess
    {
        private IJobProcessManager _jobProcessManager;

        private IDatabase _database;

        private Microsoft.Extensions.Logging.ILogger _logger;

        private IEnvironmentService _environmentService;
        private IApiService _apiService;
        private Microsoft.Extensions.Logging.ILoggerFactory _loggerFactory;
        public ApiGrpc(IJobProcessManager jobProcessManager, IDatabase database, Microsoft.Extensions.Logging.ILogger logger, IEnvironmentService environmentService, IApiService apiService, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
        {
            _jobProcessManager = jobProcessManager;
            _database = database;
            _logger = logger;
            _environmentService = environmentService;
            _apiService = apiService;
            _loggerFactory = loggerFactory;
            // A one-slot semaphore, so only one StartAsync runs at a time.
            semaphore = new SemaphoreSlim(1, 1);
        }
        public long EnvironmentId { get; set; }
        public async Task StartAsync(ExecutionEnvironment environment)
        {
            EnvironmentId = environment.Id;
            try
            {
                await semaphore.WaitAsync();


                // A new unsignalled event on each start, so a signal left over from an earlier
                // child cannot satisfy this start's wait.
                _portSet = new ManualResetEvent(false);

                _server = new Grpc.Core.Server(new[] {
                   new ChannelOption("grpc.max_receive_message_length", int.MaxValue),
                    new ChannelOption("grpc.max_send_message_length", int.MaxValue)
                })
                {
                    // Port 0 lets the OS pick a free port. The real port is read from BoundPort
                    // after Start and passed to the child.
                    Ports = { new ServerPort("localhost", 0, ServerCredentials.Insecure) }
                };
                // Registers this instance as the IAgent service, which is how the child reaches
                // SetAgentInformation and Log.
                _server.Services.AddCodeFirst<IAgent>(this);
                _server.Start();

                // Blocks the thread in one-second steps until at least one execution environment
                // exists in the database.
                while (!_database.ExecutionEnvironments.Get().Any())
                {
                    System.Threading.Thread.Sleep(1000);
                }

                _process = _jobProcessManager.StartApiProxy(_server.Ports.First().BoundPort, environment);
                _process.ProcessManager = this;
                if (_process.HasExited)
                {
                    throw new Exception("API process has exited.");
                }
               
                
                // Waits up to 30,000 ms for SetAgentInformation. On timeout the method returns
                // with _client unset, so ExecuteAsync answers 500 and AddEndpointAsync and
                // RemoveEndpointAsync throw.
                if (!_portSet.WaitOne(30 * 1000))
                {
                    _logger.LogError("API process did not start in 30 seconds.");
                    return;
                }


                var globalSettings = _database.Settings.FirstOrDefault();
                HttpClient httpClient = null;

                // With no proxy URI in the first settings row, or no settings row at all, the
                // channel uses a handler with an empty WebProxy and a 24-hour timeout. Otherwise
                // HttpClient stays null in the channel options.
                if (globalSettings?.ProxyUri == null)
                {
                    httpClient = new HttpClient(new HttpClientHandler
                    {
                        Proxy = new System.Net.WebProxy()
                    })
                    {
                        Timeout = TimeSpan.FromHours(24)
                    };
                }

               

                // Plain HTTP to the port the child reported through SetAgentInformation.
                _channel = GrpcChannel.ForAddress($"http://localhost:{_agentPort}", new GrpcChannelOptions
                {
                    LoggerFactory = _loggerFactory,
                    MaxReceiveMessageSize = int.MaxValue,
                    MaxSendMessageSize = int.MaxValue,
                    HttpClient = httpClient
                });

                _client = _channel.CreateGrpcService<IApiProxy>();

                var executionEnvironment = await _environmentService.GetEnvironmentConfigAsync(string.Empty, environment);

                var result = await _client.SetEnvironment(executionEnvironment);
                // A non-empty string from the child is an error message. It is logged, but the
                // start still completes.
                if (!String.IsNullOrEmpty(result.Value))
                {
                    _logger.LogError(result.Value);
                }

               

            }
            finally
            {
                // Released in finally, so a start that throws does not block later starts.
                semaphore.Release();
            }

        }

        public async ValueTask<StringRequest> SetEnvironment(EnvironmentConfig environmentConfig)
        {
            var result = await _client.SetEnvironment(environmentConfig);
            return result;
        }

        public async Task StopAsync()
        {
            try
            {
                // A throwing server shutdown leaves the channel open, but the process is still
                // killed and the error is passed to the caller.
                await _server.ShutdownAsync();
                if (_channel != null)
                {
                    await _channel.ShutdownAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to stop the API process.");
                throw;
            }
            finally
            {
                _process?.Kill();
                _process = null;
            }
        }
    
        private ChildProcess _process;
        private IApiProxy _client;
        private Grpc.Core.Server _server;

        private ManualResetEvent _portSet;

        private int _agentPort;
        /// <summary>
        /// Called by the child over gRPC. The port is stored before the event is set, so StartAsync
        /// always reads the child's port after its wait ends.
        /// </summary>
        public async ValueTask SetAgentInformation(AgentInformation agentInformation)
        {
            await Task.CompletedTask;
            _agentPort = agentInformation.Port;

            _portSet.Set();
        }

        public async ValueTask Log(AgentLogMessage logMessage)
        {
            await Task.CompletedTask;

            // Verbose messages are logged at Debug level. A level not listed here is not logged at
            // all.
            switch(logMessage.Level)
            {
                case AgentLogLevel.Error:
                    _logger.LogError(logMessage.Message);
                    break;
                case AgentLogLevel.Warning:
                    _logger.LogWarning(logMessage.Message);
                    break;
                case AgentLogLevel.Information:
                    _logger.LogInformation(logMessage.Message);
                    break;
                case AgentLogLevel.Verbose:
                    _logger.LogDebug(logMessage.Message);
                    break;
            }
        }

        private GrpcChannel _channel;

        private SemaphoreSlim semaphore;

        /// <summary>
        /// Before a successful start this returns a 500 response instead of throwing, unlike
        /// AddEndpointAsync and RemoveEndpointAsync.
        /// </summary>
        public async ValueTask<ApiResponse> ExecuteAsync(ApiRequest request, CancellationToken cancellationToken)
        {
            if (_client == null) 
            {
                return new ApiResponse { Body = "API environment is not running! Please ensure your environment is configured correctly.", StatusCode = 500 };
            }

            var result = await _client.ExecuteAsync(request, cancellationToken);

            return result;
        }

        public async ValueTask AddEndpointAsync(Endpoint callback)
        {
            if (_client == null) 
            {
                throw new Exception("API environment is not running! Please ensure your environment is configured correctly.");
            }

            await _client.AddEndpointAsync(callback);
        }

        public async ValueTask RemoveEndpointAsync(Endpoint endpoint)
        {
            if (_client == null) 
            {
                throw new Exception("API environment is not running! Please ensure your environment is configured correctly.");
            }

            await _client.RemoveEndpointAsync(endpoint);
        }

        public async ValueTask<List<ChildRunspace>> GetRunspaces()
        {
            var runspaces = await _client.GetRunspaces();
            return runspaces;
        }
        
        

        public async ValueTask<List<ChildProcessAssembly>> GetAssemblies()
        {
            var assemblies = await _client.GetAssemblies();
            return assemblies;
        }

        /// <summary>
        /// Asks the API service to restart the environment of the current child process. The
        /// returned task is not awaited, so Restart returns before the restart finishes.
        /// </summary>
        public void Restart()
        { 
            var restartResult = _apiService.RestartAsync(_process.Environment);
        }

        public async ValueTask ResetRunspacePool()
        {
            await _client.ResetRunspacePool();
        }
    }
}
