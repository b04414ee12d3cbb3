/*
 * Runs a child process that hosts the security service over gRPC on loopback. Start ties this
 * process's lifetime to a parent process and opens a client channel back to an agent on the given
 * port. It then starts its own server on an OS-chosen port, reports that port to the agent and
 * blocks forever. SetEnvironment must succeed before AuthenticateAsync or AuthorizeAsync is
 * called, because those forward to the SecurityProcessor that SetEnvironment builds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Core.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Services;
using ProtoBuf.Grpc.Client;
using ProtoBuf.Grpc.Configuration;
using ProtoBuf.Grpc.Server;


namespace Security
{
    /// <summary>
    /// Entry point for the security host. An inner exception is rethrown in place of its wrapper;
    /// any other exception is rethrown as is.
    /// </summary>
    public static class Startup
    {
        /// <summary>
        /// Assigned before service.Start runs, so the field already points at the running service
        /// while Start blocks.
        /// </summary>
        public static SecurityService service;

        public static void Start(int port, int parentProcessId, int universalPort)
        {
            try
            {
                service = new SecurityService();
                service.Start(port, parentProcessId, universalPort);
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    throw ex.InnerException;
                }
                throw;
            }
        }
    }

    public class SecurityService: ISecurityService, IChildProcess
    {
        public Server _server;
        private Channel _channel;
        private IAgent _client;
        private EnvironmentConfig _environment;
        private IClient _universalClient;
        private SecurityProcessor _securityProcessor;

        public void Start(int port, int parentProcessId, int universalPort)
        {
            try
            {
                // If the parent exits, this process exits with code 1; EnableRaisingEvents must be
                // true or Exited never fires. An unknown id makes GetProcessById throw, and
                // startup continues without the link.
                var parent = Process.GetProcessById(parentProcessId);
                parent.EnableRaisingEvents = true;
                parent.Exited += (sender, e) => Environment.Exit(1);
            }
            // Parent process doesn't exist. Just continue on.
            catch (Exception) { }
            

            GrpcEnvironment.SetLogger(new ConsoleLogger());
            // One binder is used both for the agent client proxy and for registering this object
            // on the server, so both sides use the same contract binding.
            var binder = ClientFactory.Create(BinderConfiguration.Create(binder: new PowerShellUniversal.Services.UniversalServiceBinder()));
            // Kept only to be handed to each SecurityProcessor built in SetEnvironment.
            _universalClient = GrpcUniversalClient.GetClient(universalPort);

            // Disabling proxy use keeps loopback calls direct, and -1 removes gRPC's message size
            // limit in both directions.
            _channel = new Channel(GrpcLoopbackTarget.ForGrpcCore(port), ChannelCredentials.Insecure, new[] { new ChannelOption("grpc.enable_http_proxy", 0), new ChannelOption("grpc.max_receive_message_length", -1), new ChannelOption("grpc.max_send_message_length", -1) });
            _client = _channel.CreateGrpcService<IAgent>(binder);

            // Port 0 asks the OS for any free port; the actual port is read back from BoundPort
            // once the server has started.
            _server = new Server(new[] { new ChannelOption("grpc.max_receive_message_length", -1), new ChannelOption("grpc.max_send_message_length", -1) })
            {
                Ports = {
                    { "localhost", 0, ServerCredentials.Insecure }
                }
            };
            
            _server.Services.AddCodeFirst<ISecurityService>(this, binder);
            _server.Start();



            // Must follow _server.Start, since BoundPort holds the real port only after binding;
            // this tells the agent which port this server listens on.
            _client.SetAgentInformation(new AgentInformation() { Port = _server.Ports.First().BoundPort });

            // The event is never signaled, so Start never returns and the server keeps serving
            // until the process exits, for example through the parent Exited handler.
            var mre = new ManualResetEvent(false);
            mre.WaitOne();
        }

        /// <summary>
        /// Stores the config and builds a new processor from it. A constructor exception is
        /// returned as the reply's text instead of a gRPC fault, and the reply is empty otherwise.
        /// After a failure, _environment is updated but _securityProcessor keeps its previous
        /// value.
        /// </summary>
        public async ValueTask<StringRequest> SetEnvironment(EnvironmentConfig environment)
        {
            await Task.CompletedTask;

            _environment = environment;

            try
            {
                _securityProcessor = new SecurityProcessor(_environment, _universalClient);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return string.Empty;
        }

        public async ValueTask<AuthenticateResponse> AuthenticateAsync(AuthenticateRequest request)
        {
            // Requires a prior successful SetEnvironment; until then _securityProcessor is null
            // and this call throws.
            return await _securityProcessor.AuthenticateAsync(request);
        }

        public async ValueTask<AuthorizationResponse> AuthorizeAsync(AuthorizationRequest request)
        {
            return await _securityProcessor.AuthorizeAsync(request);       
        }

        public async ValueTask<List<ChildRunspace>> GetRunspaces()
        {
            await Task.CompletedTask;
            return RunspaceTools.GetRunspaces();
        }

        public void Restart()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Completes at once without resetting anything.
        /// </summary>
        public async ValueTask ResetRunspacePool()
        {
            await Task.CompletedTask;
        }

        public async ValueTask<List<ChildProcessAssembly>> GetAssemblies()
        {
            await Task.CompletedTask;
            // Lists every assembly loaded in this AppDomain with its name, version and file
            // location.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().Select(a => new ChildProcessAssembly() { Name = a.GetName().Name, Version = a.GetName().Version.ToString(), Path = a.Location});
            return assemblies.ToList();
        }
    }
}
