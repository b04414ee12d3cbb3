using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using PowerShellUniversal;
using PowerShellUniversal.Services;
using ProtoBuf.Grpc.Configuration;
using ProtoBuf.Grpc.Server;

namespace UniversalAutomation.Host
{
    /// <summary>
    /// The job process (--job). It serves IJobServer on a loopback port the OS picks, tells the
    /// server that port through the server's callback service (the handshake), runs the scripts the
    /// server sends and lives until the server shuts it down or the parent process exits.
    /// </summary>
    public class EntryPoint : IJobServer
    {
        private readonly host.IHostLogger _hostLogger;
        private readonly PSULogger _logger;
        private readonly ManualResetEventSlim _shutdown = new ManualResetEventSlim(false);
        private readonly object _sync = new object();
        private GrpcProtocol _protocol;
        private IClient _universalClient;
        private PersistentJobService _persistentJobService;
        private JobService _jobService;
        private Task<ExecuteScriptResponse> _execution;

        public EntryPoint(host.IHostLogger logger)
        {
            _hostLogger = logger;
            _logger = new PSULogger(logger);
        }

        /// <summary>
        /// Blocks until ShutdownServer is called.
        /// </summary>
        public void Start(int parentProcessId, int port, int universalPort)
        {
            WatchParent(parentProcessId);

            _universalClient = GrpcUniversalClient.GetClient(universalPort);
            _persistentJobService = new PersistentJobService(_universalClient, _logger);
            _protocol = new GrpcProtocol(port);

            var server = new Server(new[]
            {
                new ChannelOption("grpc.max_receive_message_length", -1),
                new ChannelOption("grpc.max_send_message_length", -1)
            })
            {
                Ports = { new ServerPort("localhost", 0, ServerCredentials.Insecure) }
            };

            var factory = ClientFactory.Create(BinderConfiguration.Create(binder: new UniversalServiceBinder()));
            server.Services.AddCodeFirst<IJobServer>(this, factory);
            server.Start();

            var boundPort = server.Ports.First().BoundPort;
            _hostLogger.LogDebug("Job server listening on port {0}.", boundPort);

            _protocol.SetClientPort(boundPort);

            _shutdown.Wait();

            _hostLogger.LogDebug("Job server shutting down.");
            server.ShutdownAsync().Wait(TimeSpan.FromSeconds(5));
            _persistentJobService.Dispose();
            _jobService?.Dispose();
            _protocol.Dispose();
        }

        /// <summary>
        /// The job process has no purpose once the server that started it is gone.
        /// </summary>
        private void WatchParent(int parentProcessId)
        {
            if (parentProcessId <= 0)
            {
                return;
            }

            try
            {
                var parent = Process.GetProcessById(parentProcessId);
                parent.EnableRaisingEvents = true;
                parent.Exited += (_, _) => Environment.Exit(1);
            }
            catch (Exception ex)
            {
                _hostLogger.LogWarning("Parent process {0} is not running: {1}", parentProcessId, ex.Message);
            }
        }

        public Task ExecuteScript(ExecuteScriptRequest request)
        {
            lock (_sync)
            {
                if (_execution != null && !_execution.IsCompleted)
                {
                    throw new InvalidOperationException("A job is already running in this process.");
                }

                _jobService?.Dispose();
                _jobService = new JobService(_protocol, _universalClient, _logger);
                var jobService = _jobService;
                _execution = Task.Run(() => RunAsync(jobService, request));
            }

            return Task.CompletedTask;
        }

        private async Task<ExecuteScriptResponse> RunAsync(JobService jobService, ExecuteScriptRequest request)
        {
            try
            {
                return await jobService.ExecuteScript(request);
            }
            catch (Exception ex)
            {
                _hostLogger.LogError(ex, "Job {0} failed.", request.ParentId);
                return new ExecuteScriptResponse { Success = false, Error = ex.Message };
            }
        }

        public Task<ExecuteScriptResponse> GetResult()
        {
            var execution = _execution;
            if (execution is null)
            {
                return Task.FromResult(new ExecuteScriptResponse { Success = false, Error = "No job has been started in this process." });
            }

            return execution.IsCompleted ? execution : Task.FromResult(new ExecuteScriptResponse { Running = true });
        }

        public Task CancelJob()
        {
            _jobService?.CancelJob();
            return Task.CompletedTask;
        }

        public Task ExecutePersistentScript(ExecuteScriptRequest request)
        {
            return _persistentJobService.ExecuteScriptAsync(request);
        }

        public Task<ExecuteScriptResponse> GetPersistentResult(JobIdRequest request)
        {
            return _persistentJobService.GetResultAsync(request.Id);
        }

        public Task CancelPersistentJob(JobIdRequest request)
        {
            _persistentJobService.CancelJob(request.Id);
            return Task.CompletedTask;
        }

        public Task ShutdownServer()
        {
            _shutdown.Set();
            return Task.CompletedTask;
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
            _jobService?.ResetRunspacePool();
            _persistentJobService.ResetRunspacePool();
        }

        public void Restart()
        {
            throw new NotImplementedException();
        }
    }
}
