/*
 * Runs a child process that hosts a dashboard server over gRPC on loopback and relays remote calls
 * to a UniversalDashboardService. Start ties this process's lifetime to a parent process, builds a
 * client back to the host on the given port, starts its own server on an OS-chosen port and
 * reports that port. It then waits up to ten seconds for StartupInfo and afterwards blocks on a
 * shutdown event, which keeps the server alive. Most other methods forward straight to the
 * service, which also receives the host client and a universal client for its own outgoing calls.
 */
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
using UniversalAutomation.Host;

namespace UniversalDashboard
{
    public static class Startup
    {
        public static StartupImpl Instance;
        /// <summary>
        /// Errors from StartImpl.Start are logged by message. When there is an inner exception, it
        /// is logged as well and thrown to the caller; otherwise the error is only logged and Start
        /// returns normally.
        /// </summary>
        public static void Start(int port, int parentProcessId, int universalPort, host.IHostLogger logger)
        {
            try
            {
                var startup = new StartupImpl();
                startup.Start(port, parentProcessId, universalPort);
            }
            catch (Exception ex)
            {
                logger.LogError(ex.Message);

                if (ex.InnerException != null)
                {
                    logger.LogError(ex.InnerException.Message);

                    throw ex.InnerException;
                }
            }
        }
    }

    public class StartupImpl: IDashboardServer, IChildProcess
    {
        private Server _server;
        private Channel _channel;
        private IDashboardClient _client;
        private ManualResetEvent startInfoSent;
        private ManualResetEvent shutdown;
        private UniversalDashboardService _universalDashboardService;

        public void Start(int port, int parentProcessId, int universalPort)
        {
            // Created first; Start blocks on it at the end to keep the process and its server
            // running.
            shutdown = new ManualResetEvent(false);

            try
            {
                // The Exited handler ends this process with code 1 when the parent exits. A
                // missing parent makes GetProcessById throw, and the message is written to the
                // console before startup continues unlinked.
                var parent = Process.GetProcessById(parentProcessId);
                parent.EnableRaisingEvents = true;
                parent.Exited += (sender, e) => Environment.Exit(1);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // Parent process doesn't exist. Just continue on.
            }
            

            // Loopback channel to the host at port; proxy use is disabled and -1 removes the
            // message size limits.
            _channel = new Channel(GrpcLoopbackTarget.ForGrpcCore(port), ChannelCredentials.Insecure, new[] { new ChannelOption("grpc.enable_http_proxy", 0), new ChannelOption("grpc.max_receive_message_length", -1), new ChannelOption("grpc.max_send_message_length", -1) });
            // The same binder serves the client proxy here and the server registration below.
            var binder = ClientFactory.Create(BinderConfiguration.Create(binder: new PowerShellUniversal.Services.UniversalServiceBinder()));
            _client = _channel.CreateGrpcService<IDashboardClient>(binder);

            var uniClient = GrpcUniversalClient.GetClient(universalPort);
            // The service receives the host client for calls back to the host, plus the universal
            // client built from universalPort.
            _universalDashboardService = new UniversalAutomation.Host.UniversalDashboardService(_client, uniClient);

            // Port 0 lets the OS pick a free port, which is read back through BoundPort after
            // Start.
            _server = new Server(new[] { new ChannelOption("grpc.max_receive_message_length", -1), new ChannelOption("grpc.max_send_message_length", -1) })
            {
                Ports = {
                    { "localhost", 0, ServerCredentials.Insecure }
                }
            };
            _server.Services.AddCodeFirst<IDashboardServer>(this, binder);
            // Created before _server.Start, so a StartupInfo call that arrives as soon as the
            // server is up finds the event ready to Set.
            startInfoSent = new ManualResetEvent(false);
            _server.Start();

            // Must come after _server.Start, since BoundPort holds the real port only once the
            // server is bound.
            _client.SetAgentInfo(new AgentInformation() { Port = _server.Ports.First().BoundPort });
            _client.LogInfo("Waiting for dashboard information...");

            // Waits at most 10000 ms for StartupInfo. The return value is ignored, so startup goes
            // on after a timeout exactly as it does after the signal.
            startInfoSent.WaitOne(10000);

            try
            {
                _client.LogInfo("Dashboard information received. Starting dashboard.");
                // Blocks on shutdown to keep the server running; the message above is sent whether
                // or not startup info arrived.
                shutdown.WaitOne();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // On failure, the host receives the message through LogError and then a
                // StartupError call with an empty string.
                _client.LogError("Failed to start dashboard. " + ex.Message);
                _client.StartupError(string.Empty);
            }
        }

        public async ValueTask StartDashboard()
        {
            await _universalDashboardService.StartDashboard();
        }

        /// <summary>
        /// Sets startInfoSent only after the service has handled the message, so the wait in Start
        /// ends once the startup data is applied. If the service throws, the event stays unset and
        /// Start waits out the full ten seconds.
        /// </summary>
        public async ValueTask<StringRequest> StartupInfo(DashboardStartup message)
        {
            var result = await _universalDashboardService.StartupInfo(message);
            startInfoSent.Set();
            return result;
        }
        public async ValueTask SetSessionId(DashboardSetSessionId sessionId)
        {
            await _universalDashboardService.SetSessionId(sessionId);
        }

        public async ValueTask RequestStateResponse(DashboardRequestStateResponse message)
        {
            await _universalDashboardService.RequestStateResponse(message);
        }

        public async ValueTask<StringRequest> GetStartupError()
        {
            return await _universalDashboardService.GetStartupError();
        }

        public async ValueTask<StringRequest> GetDashboard(DashboardInfo message)
        {
            return await _universalDashboardService.GetDashboard(message);
        }

        public async ValueTask<DashboardExecuteEndpointResponse> ExecuteEndpoint(DashboardExecuteEndpointRequest request)
        {
            return await _universalDashboardService.ExecuteEndpoint(request);
        }

        public async ValueTask<StringRequest> FindAsset(StringRequest message)
        {
            return await _universalDashboardService.FindAsset(message);
        }

        public async ValueTask<BoolRequest> SessionExists(StringRequest id)
        {
            return await _universalDashboardService.SessionExists(id);
        }

        public async ValueTask<DashboardDiagnostics> GetDiagnostics()
        {
            return await _universalDashboardService.GetDiagnostics();
        }

        /// <summary>
        /// Answered locally from this process's runspaces instead of through the service.
        /// </summary>
        public async ValueTask<List<ChildRunspace>> GetRunspaces()
        {
            await Task.CompletedTask;
            
            return RunspaceTools.GetRunspaces();
        }

        public async ValueTask<List<ChildProcessAssembly>> GetAssemblies()
        {
            await Task.CompletedTask;
            // Reports each assembly loaded in this AppDomain by name, version and location.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().Select(a => new ChildProcessAssembly() { Name = a.GetName().Name, Version = a.GetName().Version.ToString(), Path = a.Location});
            return assemblies.ToList();
        }

        public void Restart()
        {
            throw new NotImplementedException();
        }

        public async ValueTask<StringRequest> GetTitle()
        {
            return await _universalDashboardService.GetTitle();
        }

        public async ValueTask<StringRequest> GetFramework()
        {
            return await _universalDashboardService.GetFramework();
        }

        /// <summary>
        /// Unlike the security host, which completes at once, this forwards the reset to the
        /// service.
        /// </summary>
        public async ValueTask ResetRunspacePool()
        {
            await _universalDashboardService.ResetRunspacePool();
        }

        public async ValueTask RegisterEndpoint(RegisterEndpoint request)
        {
            await _universalDashboardService.RegisterEndpoint(request);
        }

        /// <summary>
        /// Passes the caller's token through, so cancellation reaches the service's shutdown.
        /// </summary>
        public async ValueTask ShutdownAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            await _universalDashboardService.ShutdownAsync(cancellationToken);
        }

        public async ValueTask<SessionDownload> GetDownload(DashboardDownloadRequest request)
        {
            return await _universalDashboardService.GetDownload(request);
        }
    }
}
