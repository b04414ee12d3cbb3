/*
 * Runs the forms-login and role-policy scripts either in this process through a SecurityProcessor
 * or in a separate child process reached over gRPC. StartAsync picks the mode from the stored
 * settings. For a named, non-integrated environment it hosts a local gRPC server for the child's
 * callbacks, launches the child, and waits until the child reports its own port through
 * SetAgentInformation. It then opens a client channel back to the child and sends it the
 * environment config. AuthenticateAsync and AuthorizeAsync build requests and route them to
 * whichever backend is set, and StopAsync clears that state so StartAsync can run again.
 */
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PowerShellUniversal.Config;
using PowerShellUniversal.Extensibility.Persistence;
using PowerShellUniversal.Security;
using PowerShellUniversal.Services;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using ProtoBuf.Grpc;
using ProtoBuf.Grpc.Client;
using ProtoBuf.Grpc.Configuration;
using ProtoBuf.Grpc.Server;
using StackExchange.Profiling;
using System.Text.Json;
using JwtClaim = PowerShellUniversal.Security.Claim;
using JwtClaimsPrincipal = PowerShellUniversal.Security.ClaimsPrincipal;
using JwtClaimsIdentity = PowerShellUniversal.Security.ClaimsIdentity;
using Universal;

namespace PowerShellUniversal.Authentication
{
    /// <summary>
    /// For invisible logins, this service runs the security scripts.
    /// Steps
    ///     1. Launch pwsh process
    ///     2. Create gRPC pipeline to run script and authenticate
    /// </summary>
    public class SecurityProxy : IAgent, ISecurityProxy, IChildProcess
    {
        private UniversalAutomation.IJobProcessManager jobProcessManager;
        private IDatabase database;

        private Universal.Server.Services.IEnvironmentService environmentService;
        private IClient universalClient;
        private IProcessManagerFactory processManagerFactory;
        private IConfigurationService configurationService;
        private IIntegratedAuthCache integratedAuthCache;
        private UniversalAutomation.IIdentityService identityService;

        /// <summary>
        /// Runtime state set by StartAsync and cleared by StopAsync; the process, client, server
        /// and channel exist only in child-process mode.
        /// </summary>
        private ChildProcess _process;
        private ISecurityService _client;
        private Grpc.Core.Server _server;
        /// <summary>
        /// Created with count 0 and maximum 1 in StartAsync and released by SetAgentInformation; a
        /// second release without a wait in between throws SemaphoreFullException.
        /// </summary>
        private SemaphoreSlim _portSet;
        /// <summary>
        /// Written by the child's callback and read when StartAsync builds the channel address.
        /// </summary>
        private int _agentPort;
        private Channel _channel;

        private readonly ILogger _logger;
        /// <summary>
        /// When non-null, both AuthenticateAsync and AuthorizeAsync use it ahead of _client, even
        /// if a child process is also running.
        /// </summary>
        private global::Security.SecurityProcessor _securityProcessor;

        /// <summary>
        /// Only stores dependencies; nothing starts until StartAsync is called.
        /// </summary>
        public SecurityProxy(UniversalAutomation.IJobProcessManager jobProcessManager,
                                  IDatabase database,
                                  ILogger<SecurityProxy> logger,
                                  Universal.Server.Services.IEnvironmentService environmentService,
                                  IClient universalClient,
                                  IProcessManagerFactory processManagerFactory,
                                  IConfigurationService configurationService,
                                  IIntegratedAuthCache integratedAuthCache,
                                  UniversalAutomation.IIdentityService identityService)
        {
            this.jobProcessManager = jobProcessManager;
            this.database = database;
            this.environmentService = environmentService;
            this.universalClient = universalClient;
            this.processManagerFactory = processManagerFactory;
            this.configurationService = configurationService;
            this.integratedAuthCache = integratedAuthCache;
            this.identityService = identityService;
            _logger = logger;
        }

        public async Task StartAsync()
        {
            // Makes a second start a no-op while either backend is set; StopAsync nulls both so a
            // restart passes this check.
            if (_securityProcessor != null || _server != null)
            {
                _logger.LogInformation("Security service already started");
                return;
            }

            // A fresh semaphore per start means a restart waits for the new child's callback and
            // not a stale release.
            _portSet = new SemaphoreSlim(0, 1);

            // Get the default environment.
            while (!database.GetTable<ExecutionEnvironment>().Exists())
            {
                // Polls every 100 ms with no upper bound, so StartAsync does not return until the
                // execution environment table has rows.
                await Task.Delay(100);
            }

            // With no settings row the defaults are used, and an empty SecurityEnvironment leads
            // to the in-process path at the end.
            var settings = await database.GetTable<Settings>().FirstOrDefaultAsync() ?? new Settings();

            // The same binder configuration is used both to expose IAgent on the server and to
            // build the ISecurityService client proxy.
            var factory = ClientFactory.Create(BinderConfiguration.Create(binder: new UniversalServiceBinder()));

            if (!string.IsNullOrEmpty(settings.SecurityEnvironment))
            {
                // The comparison ignores case, so "Integrated" or "INTEGRATED" also falls through
                // to the in-process setup below.
                if (settings.SecurityEnvironment?.Equals("integrated", StringComparison.OrdinalIgnoreCase) == false)
                {
                    // A length of -1 removes the send and receive size limits, so large scripts or
                    // results are not rejected.
                    _server = new Grpc.Core.Server(new[]
                  {
                        new ChannelOption(ChannelOptions.MaxReceiveMessageLength, -1),
                        new ChannelOption(ChannelOptions.MaxSendMessageLength, -1)
                    })
                    {
                        // Port 0 lets the operating system choose a free port; the real value is
                        // read from BoundPort after Start.
                        Ports = { new ServerPort("localhost", 0, ServerCredentials.Insecure) }
                    };

                    // Exposes this instance as IAgent so the child can call SetAgentInformation
                    // and Log back on this server.
                    _server.Services.AddCodeFirst<IAgent>(this, factory);
                    _server.Start();

                    // With throwIfNotFound false the environment can be null; it is passed on as
                    // is to the config lookup and the process start.
                    var environment = database.GetExecutionEnvironment(settings.SecurityEnvironment, throwIfNotFound: false);
                    var env = await environmentService.GetEnvironmentConfigAsync(String.Empty, environment);

                    // The child receives the server's bound port so it knows where to send its
                    // callback.
                    _process = jobProcessManager.StartSecurityProxy(_server.Ports.First().BoundPort, environment);

                    var appsettings = configurationService.GetSettings();
                    // The setting is in seconds; for example, 30 becomes 30000 ms. A value of 0
                    // makes WaitAsync return at once, so the start fails unless the child has
                    // already reported its port.
                    var loadTimeoutMs = appsettings.Authentication.SecurityProxyTimeout * 1000;
                    _logger.LogInformation($"Security proxy timeout set to {loadTimeoutMs} milliseconds.");
                    // On timeout StopAsync shuts the server and kills the child before the
                    // exception is raised, leaving no half-started state.
                    if (!await _portSet.WaitAsync(loadTimeoutMs))
                    {
                        await StopAsync();
                        throw new Exception($"Timed out waiting for security proxy to start. Waited {appsettings.Authentication.SecurityProxyTimeout} seconds. Consider increasing the SecurityProxyTimeout setting in appsettings.");
                    }

                    // Setting grpc.enable_http_proxy to 0 keeps this loopback connection from
                    // being routed through an HTTP proxy configured in the environment.
                    _channel = new Channel($"localhost:{_agentPort}", ChannelCredentials.Insecure, new[]
                    {
                        new ChannelOption("grpc.enable_http_proxy", 0),
                        new ChannelOption(ChannelOptions.MaxReceiveMessageLength, -1),
                        new ChannelOption(ChannelOptions.MaxSendMessageLength, -1)
                    });
                    _client = _channel.CreateGrpcService<ISecurityService>(factory);

                    // Registers the child's process id with this proxy as its IChildProcess, which
                    // serves GetRunspaces, GetAssemblies and Restart.
                    processManagerFactory.Register(_process.ProcessId, this);

                    try
                    {
                        // The child signals a failure by returning a non-empty Value; throwing
                        // turns it into the same fallback as a transport error.
                        StringRequest result = await _client.SetEnvironment(env);

                        if (!String.IsNullOrEmpty(result.Value))
                        {
                            throw new Exception(result.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The fallback builds an in-process processor with all variables ("*");
                        // the child stays running, but the processor now takes precedence.
                        _logger.LogError(ex, "Failed to set environment on security proxy. Falling back to integrated.");
                        // Fall back to default proc
                        EnvironmentConfig environmentConfig = await environmentService.GetEnvironmentConfigAsync(string.Empty, new ExecutionEnvironment()
                        {
                            Variables = new List<string>()
                                {
                                    "*"
                                }
                        });

                        _securityProcessor = new global::Security.SecurityProcessor(environmentConfig, universalClient);
                    }
                    // Returning here skips the in-process setup that serves the empty and
                    // integrated cases.
                    return;
                }
            }

            // Reached when SecurityEnvironment is empty or equals "integrated"; the processor runs
            // scripts directly with all variables exposed.
            EnvironmentConfig environmentConfig2 = await environmentService.GetEnvironmentConfigAsync(string.Empty, new ExecutionEnvironment()
            {
                Variables = new List<string>()
                    {
                        "*"
                    }
            });

            _securityProcessor = new global::Security.SecurityProcessor(environmentConfig2, universalClient);
        }

        public async Task StopAsync()
        {
            // The channel to the child is shut down before the server that receives its callbacks,
            // and each only if it exists.
            if (_channel is not null)
            {
                await _channel.ShutdownAsync();
            }

            if (_server is not null)
            {
                await _server.ShutdownAsync();
            }

            jobProcessManager.Kill(_process);
            // Clearing these fields lets StartAsync's guard pass on the next start; _portSet is
            // replaced there, not here.
            _channel = null;
            _client = null;
            _server = null;
            _securityProcessor = null;
        }

        public async Task<AuthenticationResult> AuthenticateAsync(string userName, string password, Dictionary<string, string> variables, Dictionary<string, string> headers, Dictionary<string, string> cookies)
        {
            // Uses the first Form method with a non-empty Settings value; that Settings text is
            // sent as the script to run.
            var method = database.AuthenticationMethods.Where(m => m.Type == AuthenticationMethodType.Form && !string.IsNullOrEmpty(m.Settings)).FirstOrDefault();

            if (method == null)
            {
                // Without such a method the call fails at once and never reaches either backend.
                return new AuthenticationResult() { Success = false, InternalErrorMessage = "Forms authentication is not enabled or configured." };
            }

            AuthenticateResponse res;

            try
            {
                // The script runs under a context scope for the internal System identity with the
                // Administrator role and the "(.*)" pattern. The scope is disposed when the try
                // block exits, after the backend call returns.
                var identity = identityService.GetOrCreateIdentity("System", IdentitySource.Internal);
                using var context = integratedAuthCache.CreateContextScope(identity,
                    new string[] { "Administrator" },
                    new string[] { "(.*)" });

                AuthenticateRequest request = new AuthenticateRequest()
                {
                    Password = password,
                    Script = method.Settings,
                    UserName = userName,
                    SecurityContextId = context.Context.Id.ToString()
                };

                // Variables, headers and cookies are copied one to one. A null dictionary throws
                // here, and the general catch below turns that into a failed result.
                foreach (var kvp in variables)
                {
                    request.Variables.Add(new Variable() { Name = kvp.Key, Value = kvp.Value });
                }

                foreach (var kvp in headers)
                {
                    request.Headers.Add(new KeyValue() { Key = kvp.Key, Value = kvp.Value });
                }

                foreach (var kvp in cookies)
                {
                    request.Cookies.Add(new KeyValue() { Key = kvp.Key, Value = kvp.Value });
                }

                // For integrated we just process the request direct
                if (_securityProcessor != null)
                {
                    // The in-process path is preferred, including when the environment fallback
                    // left a child process running.
                    res = await _securityProcessor.AuthenticateAsync(request);
                }
                else if (_client != null)
                {
                    res = await _client.AuthenticateAsync(request);
                }
                else
                {
                    // With neither backend started, this exception is caught below and returned as
                    // a communication failure.
                    throw new Exception("Security service is not running.");
                }
            }
            catch (RpcException grpcEx)
            {
                // This happens if we cannot communicate with the process, and the channel fails.
                foreach (var trailer in grpcEx.Trailers)
                {
                    _logger.LogError(trailer.Key + ":" + trailer.Value);
                }

                // Trailers and any inner exception are logged to diagnose a broken channel; the
                // caller only sees the generic message.
                if (grpcEx.InnerException != null)
                {
                    _logger.LogError(grpcEx.InnerException, "Inner exception");
                }
                _logger.LogError(grpcEx, "Failed to authenticate user.");
                res = new AuthenticateResponse() { ErrorMessage = "Failed to communicate with security service.", InternalErrorMessage = "Failed to communicate with security service.", Success = false };
            }
            catch (Exception ex)
            {
                // This handles anything else that may occur
                _logger.LogError(ex, "Failed to authenticate user.");
                // Both catch paths return the same message to the caller, so failure details
                // appear only in the log.
                res = new AuthenticateResponse() { ErrorMessage = "Failed to communicate with security service.", InternalErrorMessage = "Failed to communicate with security service.", Success = false };
            }

            // The script's claims arrive as a JSON array string; an empty or null string yields
            // null Claims, not an empty list.
            return new AuthenticationResult()
            {
                ErrorMessage = res.ErrorMessage,
                InternalErrorMessage = res.InternalErrorMessage,
                Success = res.Success,
                UserName = res.UserName,
                Claims = string.IsNullOrEmpty(res.Claims) ? null : JsonConvert.DeserializeObject<List<JwtClaim>>(res.Claims)
            };
        }

        public async Task<AuthorizationResult> AuthorizeAsync(JwtClaimsPrincipal claimsPrincipal, IEnumerable<Role> roles, string userInfo)
        {
            // The principal is serialized with Newtonsoft.Json and sent as a single string.
            var json = JsonConvert.SerializeObject(claimsPrincipal);

            AuthorizationRequest request = new AuthorizationRequest()
            {
                ClaimsPrincipal = json
            };

            // Each role becomes one script, with its policy as the script body; the backend
            // answers with the names of the roles that passed.
            foreach (var role in roles)
            {
                request.Scripts.Add(new AuthorizationScript()
                {
                    Name = role.Name,
                    Script = role.Policy,
                    Id = role.Id
                });
            }

            if (!string.IsNullOrEmpty(userInfo))
            {
                request.UserInfo = userInfo;
            }

            AuthorizationResponse res;

            // If we're running integrated, just process it direct.
            if (_client == null || _securityProcessor != null)
            {
                using (MiniProfiler.Current.Step("Authorize"))
                {
                    if (_securityProcessor == null)
                    {
                        return new AuthorizationResult { ValidRoles = new List<string>().ToArray() };
                    }
                    else
                    {
                        res = await _securityProcessor.AuthorizeAsync(request);
                    }
                }
            }
            else
            {
                // Authorize
                using (MiniProfiler.Current.Step("Authorize"))
                {
                    // Unlike AuthenticateAsync, gRPC failures here are not caught and propagate to
                    // the caller.
                    res = await _client.AuthorizeAsync(request);
                }
            }

            return new AuthorizationResult
            {
                InternalErrorMessage = res.InternalErrorMessage,
                ValidRoles = res.ValidRoles
            };
        }

        /// <summary>
        /// Call back from agent to get the port
        /// </summary>
        /// <param name="agentInformation"></param>
        /// <returns></returns>
        public async ValueTask SetAgentInformation(AgentInformation agentInformation)
        {
            await Task.CompletedTask;
            // Called by the child over the local gRPC server; storing the port before Release
            // ensures StartAsync reads it once its wait ends.
            _agentPort = agentInformation.Port;
            _logger.LogInformation($"Port set to {_agentPort}");
            _portSet.Release();
        }

        public async ValueTask Log(AgentLogMessage logMessage)
        {
            await Task.CompletedTask;

            // Maps the child's log level onto the host logger; any level not listed is dropped
            // silently.
            switch (logMessage.Level)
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
                case AgentLogLevel.Debug:
                    _logger.LogDebug(logMessage.Message);
                    break;
            }
        }

        /// <summary>
        /// A full stop then start, so the new child gets new ports and receives its environment
        /// again.
        /// </summary>
        public async Task RestartAsync()
        {
            await StopAsync();
            await StartAsync();
        }

        public async ValueTask<List<ChildRunspace>> GetRunspaces()
        {
            // Requires child-process mode, because in integrated mode _client is null.
            var runspaces = await _client.GetRunspaces();

            return runspaces;
        }

        public async ValueTask<List<ChildProcessAssembly>> GetAssemblies()
        {
            var runspaces = await _client.GetAssemblies();

            return runspaces;
        }

        /// <summary>
        /// The returned task is not awaited, so this returns before the restart finishes and the
        /// caller never sees its exceptions.
        /// </summary>
        public void Restart() => RestartAsync();

        /// <summary>
        /// Does nothing and completes at once; the pool is not reset.
        /// </summary>
        public async ValueTask ResetRunspacePool()
        {
            await Task.CompletedTask;
        }
    }
}
