using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Services;
using ProtoBuf.Grpc.Configuration;
using ProtoBuf.Grpc.Server;
using Universal.Server.Services;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;

namespace PowerShellUniversal.Automation;

/// <summary>
/// The server's integrated gRPC host: a Grpc.Core server on a loopback port the OS picks
/// (InstancePort, which child processes get as --clientPort), serving IClientGrpc, the callback
/// service child processes call (environments, script parameters, invoking scripts, logs, the
/// terminal handshake), and every code-first [Service] of the server (ServiceRegistrar's forwarding proxies),
/// so cmdlets in a job reach e.g. IJobInvokerServiceGrpc. The same object is the server-side
/// IClient. The calls of later parts (apps, APIs, debugger, secrets, translations) are answered
/// by their own services once those are registered. To cmdlets in the server's own runspaces it
/// hands the server's services (the script and variable look-ups of RemoteCommand.Client).
/// </summary>
public class IntegratedClient : IClientGrpc, IClient, IClientServiceProvider, IHostedService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<IntegratedClient> _logger;
    private Server _server;

    public IntegratedClient(IServiceProvider serviceProvider, ILogger<IntegratedClient> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public int InstancePort { get; private set; }

    public Task StartAsync()
    {
        if (_server != null)
            return Task.CompletedTask;

        _server = new Server(new[]
        {
            new ChannelOption("grpc.max_receive_message_length", -1),
            new ChannelOption("grpc.max_send_message_length", -1)
        })
        {
            Ports = { new ServerPort("localhost", 0, ServerCredentials.Insecure) }
        };

        _server.Services.AddCodeFirst<IClientGrpc>(this, BinderConfiguration.Create());
        _server.Services.AddGrpcServices(_serviceProvider);
        _server.Start();
        InstancePort = _server.Ports.First().BoundPort;
        _logger.LogInformation("Integrated gRPC host listening on localhost:{Port}.", InstancePort);
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (_server != null)
            await _server.ShutdownAsync();
        _server = null;
    }

    Task IHostedService.StartAsync(CancellationToken cancellationToken) => StartAsync();

    Task IHostedService.StopAsync(CancellationToken cancellationToken) => StopAsync();

    private T Get<T>() => _serviceProvider.GetRequiredService<T>();

    public T GetService<T>() where T : class => _serviceProvider.GetService<T>();

    public async ValueTask<Response<ExecutionEnvironment>> GetEnvironmentByName(StringRequest name)
    {
        using var scope = _serviceProvider.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        var environment = await database.GetTable<ExecutionEnvironment>().FirstOrDefaultAsync(m => m.Name == name.Value)
            ?? scope.ServiceProvider.GetRequiredService<IPowerShellResolver>().GetPowerShellVersion(name.Value);
        return new Response<ExecutionEnvironment>(environment);
    }

    public async ValueTask<Response<EnvironmentConfig>> GetEnvironmentConfig(ExecutionEnvironment environment)
    {
        return new Response<EnvironmentConfig>(await Get<IEnvironmentService>().GetEnvironmentConfigAsync(null, environment));
    }

    public ValueTask<IEnumerable<ScriptParameter>> GetScriptParametersForInvocation(Script script)
    {
        using var scope = _serviceProvider.CreateScope();
        var parser = scope.ServiceProvider.GetRequiredService<ScriptParameterParser>();
        return ValueTask.FromResult<IEnumerable<ScriptParameter>>(parser.GetParameters(script).Parameters);
    }

    /// <summary>
    /// A script started from a job (Invoke-PSUScript): the invoker runs it with the calling job's
    /// security context.
    /// </summary>
    public ValueTask<InvokeScriptResponse> InvokeScript(HostInvokeScriptRequest request)
    {
        var context = JobInvocationRequestMapper.ToJobContext(request.Request);
        context.SecurityContextId = request.SecurityContextId ?? context.SecurityContextId;
        return InvokeScript(context);
    }

    public ValueTask<InvokeScriptResponse> InvokeScript(JobContext jobContext)
    {
        using var scope = _serviceProvider.CreateScope();
        return scope.ServiceProvider.GetRequiredService<IJobInvokerService>().InvokeScript(jobContext);
    }

    /// <summary>
    /// A terminal host tells the port it serves on; the terminal instance (its id is the
    /// process id the host got) records it.
    /// </summary>
    public async ValueTask SetAgentInformation(AgentInformation agentInformation)
    {
        if (agentInformation.AgentType != AgentType.Terminal)
            return;

        using var scope = _serviceProvider.CreateScope();
        var table = scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<TerminalInstance>();
        await table.UpdateAsync(agentInformation.ProcessId, m => m.Port = agentInformation.Port);
    }

    public ValueTask Log(AgentLogMessage message)
    {
        var level = message.Level switch
        {
            AgentLogLevel.Error => LogLevel.Error,
            AgentLogLevel.Warning => LogLevel.Warning,
            AgentLogLevel.Information => LogLevel.Information,
            _ => LogLevel.Debug
        };
        _logger.Log(level, "[{Source}] {Message}", message.Source, message.Message);
        return ValueTask.CompletedTask;
    }

    public async ValueTask<PSUBreakpoint> BreakpointHitAsync(PSUBreakpoint breakpoint) => await Get<IDebuggerService>().BreakpointHitAsync(breakpoint);

    public async ValueTask UpdateBreakpointAync(PSUBreakpoint breakpoint) => await Get<IDebuggerService>().UpdateBreakpointAsync(breakpoint);

    public async ValueTask<PSUBreakpoint> GetBreakpointAsync(LongRequest id) => await Get<IDebuggerService>().GetBreakpointAsync(id.Value);

    /// <summary>
    /// Without a debugger service (debugger sessions come with their part) no debugger is attached.
    /// </summary>
    public ValueTask<BoolRequest> IsDebuggerAttachedAsync() => ValueTask.FromResult(new BoolRequest(_serviceProvider.GetService<IDebuggerService>()?.IsDebuggerAttacked() ?? false));

    /// <summary>
    /// A secret variable's value from its vault (a vault parameter of a job, the Secret: drive):
    /// a credential as user name and password, anything else as text. A variable limited to roles
    /// is given only to a caller holding one of them.
    /// </summary>
    public async ValueTask<Response<SecretResponse>> GetSecret(SecretRequest request)
    {
        using var scope = _serviceProvider.CreateScope();
        var variable = await scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<Variable>().FirstOrDefaultAsync(m => m.Name == request.Name);
        if (variable == null || string.IsNullOrEmpty(variable.Vault))
            return new Response<SecretResponse>(ResponseType.NotFound);
        if (variable.Role?.Any() == true && !variable.Role.Any(m => request.Roles?.Contains(m, StringComparer.OrdinalIgnoreCase) == true))
            return new Response<SecretResponse>(ResponseType.NotAuthorized);

        var secrets = scope.ServiceProvider.GetRequiredService<ISecretManagerService>();
        // A vault hands a credential back as one only when asked for a PSCredential.
        var value = variable.Type == "PSCredential" ? secrets.GetSecret<System.Management.Automation.PSCredential>(variable.Vault, variable.Name) : secrets.GetSecret<object>(variable.Vault, variable.Name);
        return value switch
        {
            null => new Response<SecretResponse>(ResponseType.NotFound),
            System.Management.Automation.PSCredential credential => new Response<SecretResponse>(new SecretResponse { UserName = credential.UserName, Password = credential.GetNetworkCredential().Password }),
            _ => new Response<SecretResponse>(new SecretResponse { Secret = (value as System.Management.Automation.PSObject)?.BaseObject?.ToString() ?? value.ToString() })
        };
    }

    public async ValueTask SendNotification(Notification notification)
    {
        using var scope = _serviceProvider.CreateScope();
        await scope.ServiceProvider.GetRequiredService<INotificationService>().SendNotification(notification);
    }

    // Events to the clients of an event hub (both its anonymous and its signed-in entry).
    public async ValueTask<WebsocketEventResponse> SendWebSocketEvent(WebsocketEvent websocketEvent)
    {
        var data = await Universal.Server.Hubs.EventHubService.SendEventAsync(_serviceProvider.GetRequiredService<Microsoft.AspNetCore.SignalR.IHubContext<Universal.Server.Hubs.EventHubService>>().Clients, websocketEvent);
        if (string.IsNullOrEmpty(websocketEvent.ConnectionId))
            await Universal.Server.Hubs.EventHubService.SendEventAsync(_serviceProvider.GetRequiredService<Microsoft.AspNetCore.SignalR.IHubContext<Universal.Server.Hubs.AuthenticatedEventHubService>>().Clients, websocketEvent);
        return new WebsocketEventResponse { Data = data, Complete = true };
    }

    public Task SendWebSocketEventVoid(WebsocketEvent websocketEvent) => SendWebSocketEvent(websocketEvent).AsTask();

    // The pages of an app (Get-UDPage in the app's runspace), as the app cmdlets read them.
    public async ValueTask<IEnumerable<DashboardPage>> GetDashboardPages(LongRequest dashboardId)
    {
        using var scope = _serviceProvider.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<PowerShellUniversal.Clients.IDashboardGrpcClient>().GetPagesAsync(dashboardId);
    }

    // The calls below belong to parts that have no server-side counterpart in this build yet
    // (translations, resources): they answer Unimplemented.

    public ValueTask<Response<string>> GetTranslation(TranslationRequest request) => throw NotJoined(nameof(GetTranslation));

    public ValueTask<ApiResponse> InvokeEndpointAsync(ApiRequest request) => _serviceProvider.GetRequiredService<IApiService>().ExecuteInternalAsync(request);

    public ValueTask<Response<string>> ResourceRequest(ResourceRequest request) => throw NotJoined(nameof(ResourceRequest));

    private static RpcException NotJoined(string call) => new(new Status(StatusCode.Unimplemented, $"{call} has no server-side service in this build."));
}
