/*
 * Runs a terminal agent process that hosts a gRPC server, registers its port with the Universal
 * server and waits for its environment configuration. It then serves command-style terminal calls
 * through a terminal proxy and a single PTY session through PtyProcess. Start blocks its thread,
 * first until SetEnvironment arrives and then indefinitely, while gRPC calls are handled on other
 * threads. The agent exits when its parent process exits. PTY calls are allowed only with the
 * authorization string held in the environment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Core.Logging;
using PowerShellUniversal.Host.Terminal;
using ProtoBuf.Grpc;
using ProtoBuf.Grpc.Configuration;
using ProtoBuf.Grpc.Server;
using ConsoleLogger = Grpc.Core.Logging.ConsoleLogger;

namespace PowerShellUniversal.Host
{
    public static class TerminalEntryPoint
    {
        public static TerminalServiceImpl? Service;

        public static void Start(long instanceId, int parentProcessId, int universalPort)
        {
            try
            {
                Service = new TerminalServiceImpl();
                Service.Start(instanceId, parentProcessId, universalPort);
            }
            catch(Exception ex)
            {
                // An inner exception, when present, is rethrown in place of its wrapper.
                if (ex.InnerException != null)
                {
                    throw ex.InnerException;
                }
                throw;
            }
        }
    }

    public class TerminalServiceImpl : ITerminalServiceGrpc, IPtyTerminalHostGrpc
    {
        public Server Server;
        private EnvironmentConfig? _environment;
        private IClient? _universalClient;
        /// <summary>
        /// Released by SetEnvironment so Start can build the terminal proxy.
        /// </summary>
        private ManualResetEvent? _manualResetEvent;
        private ITerminalProxy? _terminalProxy;
        /// <summary>
        /// The single PTY session; StartPtyAsync refuses a second one until ClosePtyAsync clears
        /// this field.
        /// </summary>
        private PtyProcess? _pty;

        public void Start(long instanceId, int parentProcessId, int universalPort)
        {
            try
            {
                Console.WriteLine($"Received: ParentProcessId: {parentProcessId} UniversalPort: {universalPort} InstanceId: {instanceId}");
                AppDomain.CurrentDomain.AssemblyResolve += UniversalAutomation.AssemblyResolver.OnAssemblyResolve;
                _manualResetEvent = new ManualResetEvent(false);

                try
                {
                    // If the parent process cannot be found or watched, the agent runs without the
                    // exit watch.
                    var byId = Process.GetProcessById(parentProcessId);
                    byId.EnableRaisingEvents = true;
                    byId.Exited += (_, _) => Environment.Exit(1);
                }
                catch (Exception)
                {
                }
                GrpcEnvironment.SetLogger(new ConsoleLogger());

                Console.WriteLine($"Connecting to universal.");
                _universalClient = GrpcUniversalClient.GetClient(universalPort);
                // Port 0 lets the system choose a free port, and -1 lifts the gRPC message size
                // limits.
                Server = new Server(new[] { new ChannelOption("grpc.max_receive_message_length", -1), new ChannelOption("grpc.max_send_message_length", -1)})
                {
                    Ports = { new ServerPort("localhost", 0, ServerCredentials.Insecure) }
                };
                var factory = ProtoBuf.Grpc.Configuration.ClientFactory.Create(BinderConfiguration.Create(null, new PowerShellUniversal.Services.UniversalServiceBinder()));
                // The same instance serves both contracts, so both sets of calls share
                // _environment and _pty.
                Server.Services.AddCodeFirst(this as ITerminalServiceGrpc, factory);
                Server.Services.AddCodeFirst(this as IPtyTerminalHostGrpc, factory);
                Server.Start();

                Console.WriteLine("Server port:" + Server.Ports.First().BoundPort);

                // Reports the chosen port together with the instance id so the Universal server
                // can reach this agent.
                _universalClient.SetAgentInformation(new AgentInformation
                    {ProcessId = instanceId, Port = Server.Ports.First().BoundPort, AgentType = AgentType.Terminal})
                    .ToResult();

                // Waits until SetEnvironment has stored a configuration.
                _manualResetEvent.WaitOne();

                if (_environment == null)
                {
                    throw new InvalidOperationException();
                }

                
                _terminalProxy = new TerminalProxy(_environment, _universalClient);
                // Blocks forever so Start never returns while the server runs.
                new ManualResetEvent(false).WaitOne();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to start terminal. {ex.Message}");
                throw;
            }
        }

        public async ValueTask SetEnvironment(EnvironmentConfig config)
        {
            await Task.CompletedTask;
            // The configuration is stored before the event is set, because Start reads it as soon
            // as it wakes.
            _environment = config;
            _manualResetEvent?.Set();
        }

        private void RequirePty(string authorization)
        {
            // A missing, empty or whitespace authorization in the environment denies every call,
            // including calls made before SetEnvironment; otherwise the match must be exact and
            // case-sensitive.
            if (string.IsNullOrWhiteSpace(_environment?.PtyAuthorization) || !string.Equals(_environment.PtyAuthorization, authorization, StringComparison.Ordinal))
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        }

        /// <summary>Starts one PowerShell-wrapped ConPTY/PTYProcess session in this installation-selected Terminal agent.</summary>
        public async ValueTask<PtyHostResponse> StartPtyAsync(PtyHostStart request, CallContext context = default)
        {
            RequirePty(request.Authorization);
            if (_pty != null)throw new InvalidOperationException("PTY is already running.");
            // The caller's configuration is replaced with this agent's environment.
            request.Configuration = _environment ?? throw new InvalidOperationException("Terminal environment is unavailable.");
            // With no debugger delegate, the shell runs with -NoExit and the pipe closes after the
            // handshake.
            var process = await PtyProcess.StartAsync(request, null, context.CancellationToken).ConfigureAwait(false);
            _pty = process;
            return new PtyHostResponse { ProcessId = _pty.ProcessId };
        }

        /// <summary>Reads the next PTY output chunk.</summary>
        public async ValueTask<PtyHostResponse> ReadPtyAsync(PtyHostRequest request, CallContext context = default)
        {
            RequirePty(request.Authorization);
            var pty = _pty ?? throw new InvalidOperationException("PTY is not running.");
            var data = await pty.ReadAsync(context.CancellationToken).ConfigureAwait(false);
            // An empty chunk marks the session closed, and Ready shows whether the handshake had
            // finished when this read returned.
            return new PtyHostResponse { Data = data, Closed = data.Length == 0, Ready = pty.Ready.Status == System.Threading.Tasks.TaskStatus.RanToCompletion };
        }

        /// <summary>Writes terminal input.</summary>
        public async ValueTask<PtyHostResponse> WritePtyAsync(PtyHostRequest request, CallContext context = default)
        {
            RequirePty(request.Authorization);
            await (_pty ?? throw new InvalidOperationException("PTY is not running.")).WriteAsync(request.Data, context.CancellationToken).ConfigureAwait(false);
            return new PtyHostResponse();
        }

        /// <summary>Resizes the PTY.</summary>
        public ValueTask<PtyHostResponse> ResizePtyAsync(PtyHostRequest request, CallContext context = default)
        {
            RequirePty(request.Authorization);
            (_pty ?? throw new InvalidOperationException("PTY is not running.")).Resize(request.Columns, request.Rows);
            return new ValueTask<PtyHostResponse>(new PtyHostResponse());
        }

        /// <summary>Terminates and disposes the PTY.</summary>
        public async ValueTask<PtyHostResponse> ClosePtyAsync(PtyHostRequest request, CallContext context = default)
        {
            RequirePty(request.Authorization);
            // Waits for full cleanup before clearing the session; with no session it still answers
            // Closed.
            if (_pty != null)await _pty.CloseAsync().ConfigureAwait(false);
            _pty = null;
            return new PtyHostResponse { Closed = true };
        }

        public async ValueTask<TerminalCommandResponse> CompleteCommandAsync(TerminalCommandRequest request)
        {
            if (_terminalProxy == null || request.Command == null)
                throw new InvalidOperationException("Terminal not ready.");

            // Without a cursor position, completion runs at the end of the command.
            var result = await _terminalProxy.CompleteCommandAsync(request.Command, request.CursorPosition ?? request.Command.Length, request.SecurityContext);
            // Each candidate is spliced into the replaced range to give a full command line;
            // "Get-Ch" with index 0, length 6 and candidate "Get-ChildItem" gives "Get-ChildItem".
            return new TerminalCommandResponse
            {
                Completion = result,
                CompletionItems = result.Candidates.Select(candidate => request.Command.Substring(0, result.ReplacementIndex)
                    + candidate
                    + request.Command.Substring(result.ReplacementIndex + result.ReplacementLength)).ToList()
            };
        }

        public async ValueTask<TerminalCommandResponse> ExecuteCommandAsync(TerminalCommandRequest request)
        {
            // Unlike completion, failures here come back as response text rather than exceptions.
            if (_terminalProxy == null)
            {
                return new TerminalCommandResponse { Response = "Terminal not ready." };
            }

            if (request.Command == null)
            {
                return new TerminalCommandResponse { Response = "Invalid command." };
            }
            
            var response = await _terminalProxy.ExecuteCommandAsync(request.Command, request.SecurityContext, request.RecordHistory);
            return new TerminalCommandResponse { Response = response};
        }

        public async ValueTask<IEnumerable<StringRequest>> GetHistoryAsync()
        {
            // Returns an empty history before the terminal is ready, whereas
            // GetCommandHistoryAsync throws in that case.
            if (_terminalProxy == null)
            {
                return new List<StringRequest>();
            }

            var history = await _terminalProxy.GetHistory();
            return history.Select(m => new StringRequest {Value = m});
        }

        public async ValueTask<IEnumerable<StringRequest>> GetCommandHistoryAsync()
        {
            if (_terminalProxy == null)
            {
                throw new InvalidOperationException("Terminal not ready.");
            }

            var history = await _terminalProxy.GetCommandHistoryAsync();
            return history.Select(m => new StringRequest { Value = m });
        }
    }
}
