using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using PowerShellUniversal;
using PowerShellUniversal.Services;
using ProtoBuf.Grpc.Client;
using ProtoBuf.Grpc.Configuration;
using ProtoBuf.Grpc.Server;

namespace UniversalAutomation.Host
{
    /// <summary>
    /// The API process (--api). It serves IApiProxy on a loopback port the OS picks, reports that
    /// port through the server's IAgent callback service, and runs endpoint requests with ApiService
    /// until the parent process exits.
    /// </summary>
    public class ApiEntryPoint : PowerShellUniversal.IApiProxy
    {
        private readonly ManualResetEventSlim _stopped = new ManualResetEventSlim(false);
        private ApiService _apiService;

        public long EnvironmentId { get; set; }

        /// <summary>
        /// Blocks for the life of the process.
        /// </summary>
        public void Start(int port, int parentProcessId, int universalPort, host.IHostLogger logger)
        {
            try
            {
                var parent = Process.GetProcessById(parentProcessId);
                parent.EnableRaisingEvents = true;
                parent.Exited += (_, _) => Environment.Exit(1);
            }
            catch (Exception ex)
            {
                logger.LogWarning("Parent process {0} is not running: {1}", parentProcessId, ex.Message);
            }

            _apiService = new ApiService(GrpcUniversalClient.GetClient(universalPort));

            var factory = ClientFactory.Create(BinderConfiguration.Create(binder: new UniversalServiceBinder()));
            var server = new Server(new[] { new ChannelOption("grpc.max_receive_message_length", -1), new ChannelOption("grpc.max_send_message_length", -1) })
            {
                Ports = { new ServerPort("localhost", 0, ServerCredentials.Insecure) }
            };
            server.Services.AddCodeFirst<PowerShellUniversal.IApiProxy>(this, factory);
            server.Start();

            var channel = new Channel(GrpcLoopbackTarget.ForGrpcCore(port), ChannelCredentials.Insecure, new[] { new ChannelOption("grpc.enable_http_proxy", 0) });
            var agent = channel.CreateGrpcService<IAgent>(factory);
            agent.SetAgentInformation(new AgentInformation { Port = server.Ports.First().BoundPort, ProcessId = Environment.ProcessId }).AsTask().Wait();

            _stopped.Wait();
            server.ShutdownAsync().Wait(TimeSpan.FromSeconds(5));
            channel.ShutdownAsync().Wait(TimeSpan.FromSeconds(5));
        }

        public async ValueTask<StringRequest> SetEnvironment(EnvironmentConfig environmentConfig)
        {
            await Task.CompletedTask;
            return new StringRequest(_apiService.setEnvironment(environmentConfig));
        }

        public ValueTask<ApiResponse> ExecuteAsync(ApiRequest request, CancellationToken cancellationToken)
        {
            return new ValueTask<ApiResponse>(Task.Run(() => _apiService.executeRequest(request), cancellationToken));
        }

        public Task StartAsync(ExecutionEnvironment executionEnvironment, Variable credential)
        {
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            _stopped.Set();
            return Task.CompletedTask;
        }

        public async ValueTask AddEndpointAsync(Endpoint callback)
        {
            await Task.CompletedTask;
            _apiService.addApi(callback);
        }

        public async ValueTask RemoveEndpointAsync(Endpoint callback)
        {
            await Task.CompletedTask;
            _apiService.deleteApi(callback);
        }

        public async ValueTask<BoolRequest> IsRunspacePoolExhaustedAsync(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return new BoolRequest { Value = _apiService.IsRunspacePoolExhausted };
        }

        public async ValueTask<List<ChildRunspace>> GetRunspaces()
        {
            await Task.CompletedTask;
            return RunspaceTools.GetRunspaces();
        }

        public async ValueTask<List<ChildProcessAssembly>> GetAssemblies()
        {
            await Task.CompletedTask;
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => new ChildProcessAssembly { Name = a.GetName().Name, Version = a.GetName().Version?.ToString(), Path = a.IsDynamic ? string.Empty : a.Location }).ToList();
        }

        public async ValueTask ResetRunspacePool()
        {
            await Task.CompletedTask;
            _apiService.ResetRunspacePool();
        }

        public void Restart()
        {
            throw new NotImplementedException();
        }
    }
}
