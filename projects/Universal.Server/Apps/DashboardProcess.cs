using System.Collections;
using System.Collections.Concurrent;
using System.Net.Http;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PowerShellUniversal;
using PowerShellUniversal.Services;
using ProtoBuf.Grpc.Client;
using ProtoBuf.Grpc.Configuration;
using ProtoBuf.Grpc.Server;
using UniversalAutomation;
using UniversalDashboard.Interfaces;
using PowerShellUniversal.Platform;
using Universal.Server.Utilities;

namespace Universal.Server.Apps;

/// <summary>
/// One running app: the child host in --dashboard mode and the two gRPC links to it. The
/// server serves IDashboardClient (the host's callbacks: its port, logs, startup complete or
/// failed) on a loopback port it passes as --port; the host serves IDashboardServer on the port
/// it reports through SetAgentInfo, which this class calls for the app's layout and endpoints.
/// </summary>
public sealed class DashboardProcess : IDashboardProxy, IDashboardClient
{
    private const int MaxLogLines = 1000;

    private readonly IServiceProvider _services;
    private readonly ILogger _logger;
    private readonly TaskCompletionSource<int> _agentInfo = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ConcurrentQueue<string> _logs = new();
    private Grpc.Core.Server _server;
    private GrpcChannel _channel;
    private IDashboardServer _client;
    private ChildProcess _process;

    public DashboardProcess(IServiceProvider services, Dashboard dashboard)
    {
        _services = services;
        Dashboard = dashboard;
        _logger = services.GetRequiredService<ILoggerFactory>().CreateLogger("App " + dashboard.Name);
    }

    public Dashboard Dashboard { get; private set; }

    public DashboardStatus Status { get; private set; } = DashboardStatus.Stopped;

    public int ProcessId => _process?.ProcessId ?? 0;

    public string StartupError { get; private set; }

    /// <summary>
    /// The app's log: the host's startup log and its errors, newest last.
    /// </summary>
    public IReadOnlyCollection<string> Logs => _logs.ToArray();

    public bool IsAvailable => Status == DashboardStatus.Started && _process != null && !_services.GetRequiredService<IJobProcessManager>().HasExited(_process);

    /// <summary>
    /// Starts the host, waits for its port, sends the app's startup information and builds the
    /// app. A script that returns no app leaves the status StartFailed with the host's error.
    /// </summary>
    public async Task Start(Dashboard dashboard)
    {
        Dashboard = dashboard;
        Status = DashboardStatus.Starting;
        var processManager = _services.GetRequiredService<IJobProcessManager>();
        var binder = ClientFactory.Create(BinderConfiguration.Create(binder: new UniversalServiceBinder()));
        _server = new Grpc.Core.Server(new[] { new ChannelOption("grpc.max_receive_message_length", int.MaxValue), new ChannelOption("grpc.max_send_message_length", int.MaxValue) })
        {
            Ports = { new ServerPort("localhost", 0, ServerCredentials.Insecure) }
        };
        _server.Services.AddCodeFirst<IDashboardClient>(this, binder);
        _server.Start();

        using var scope = _services.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        var environmentName = dashboard.Environment ?? database.GetTable<Settings>().FirstOrDefault()?.DefaultEnvironment ?? ExecutionEnvironment.Integrated;
        var environment = database.GetTable<ExecutionEnvironment>().ToArray().FirstOrDefault(m => m.Name.Equals(environmentName, StringComparison.OrdinalIgnoreCase))
            ?? new ExecutionEnvironment(environmentName);
        var credential = string.IsNullOrEmpty(dashboard.Credential) || dashboard.Credential.Equals("Default", StringComparison.OrdinalIgnoreCase)
            ? null : database.GetTable<Variable>().FirstOrDefault(m => m.Name == dashboard.Credential);

        try
        {
            _process = processManager.StartDashboard(_server.Ports.First().BoundPort, environment, credential);

            var timeout = Task.Delay(TimeSpan.FromSeconds(60));
            var exited = processManager.WaitForExitAsync(_process, CancellationToken.None);
            if (await Task.WhenAny(_agentInfo.Task, exited, timeout) != _agentInfo.Task)
            {
                throw new InvalidOperationException(exited.IsCompleted ? "The app's process exited before it started." : "The app's process did not call back in time.");
            }

            _channel = GrpcChannel.ForAddress($"http://localhost:{_agentInfo.Task.Result}", new GrpcChannelOptions
            {
                MaxReceiveMessageSize = int.MaxValue,
                MaxSendMessageSize = int.MaxValue,
                HttpHandler = new HttpClientHandler { UseProxy = false }
            });
            _client = _channel.CreateGrpcService<IDashboardServer>(binder);

            // File apps run their script from the repository; apps without a file run the stored content.
            var scriptPath = string.IsNullOrEmpty(dashboard.FilePath) ? null : scope.ServiceProvider.GetRequiredService<IPathService>().GetItemPath(dashboard.FilePath);
            var useDatabaseContent = scriptPath == null || !File.Exists(scriptPath);
            var environmentConfig = await scope.ServiceProvider.GetRequiredService<Universal.Server.Services.IEnvironmentService>().GetEnvironmentConfigAsync(useDatabaseContent ? null : scriptPath, environment);
            environmentConfig.Module = dashboard.Module;
            environmentConfig.Command = dashboard.Command;

            var error = (await _client.StartupInfo(new DashboardStartup
            {
                Environment = environmentConfig,
                Authenticated = dashboard.Authenticated,
                Debug = dashboard.Debug,
                Timeout = dashboard.SessionTimeout,
                DisableStartupLog = dashboard.DisableStartupLog,
                DashboardId = dashboard.Id,
                DashboardName = dashboard.Name,
                VerboseErrorMessages = dashboard.VerboseErrorMessages,
                DisableInteractiveHost = dashboard.DisableInteractiveHost,
                Dashboard = dashboard,
                BasePath = dashboard.BaseUrl,
                DownloadSpoolId = DownloadSpoolId,
                UseDatabaseContent = useDatabaseContent
            })).Value;
            if (string.IsNullOrEmpty(error))
            {
                await _client.StartDashboard();
                error = (await _client.GetStartupError()).Value;
            }

            StartupError = string.IsNullOrEmpty(error) ? null : error;
            Status = StartupError == null ? DashboardStatus.Started : DashboardStatus.StartFailed;
        }
        catch (Exception ex)
        {
            StartupError = ex.Message;
            Status = DashboardStatus.StartFailed;
            AddLog("Error", ex.Message);
        }
    }

    /// <summary>
    /// Runs the app again from its current definition in a new host.
    /// </summary>
    public async Task Refresh(Dashboard dashboard)
    {
        await Stop();
        await Start(dashboard);
    }

    public async Task Stop()
    {
        Status = DashboardStatus.Stopped;
        try
        {
            if (_client != null)
                await _client.ShutdownAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "The app did not shut down cleanly.");
        }

        // The host waits for its parent to end, so it is ended here.
        if (_process != null)
        {
            var processManager = _services.GetRequiredService<IJobProcessManager>();
            if (!processManager.HasExited(_process))
                processManager.Kill(_process);
        }

        _channel?.Dispose();
        _channel = null;
        _client = null;
        if (_server != null)
            await _server.KillAsync();
        _server = null;
    }

    public Task RestartAsync() => Refresh(Dashboard);

    /// <summary>
    /// The layout the app's script returned, as JSON; the call opens the caller's session.
    /// </summary>
    public async Task<string> GetDashboardJson(DashboardInfo info)
    {
        return (await Client.GetDashboard(info)).Value;
    }

    public async Task<Hashtable> GetDashboard(Guid sessionId, string pageId, string[] roles, string appToken, System.Security.Claims.ClaimsPrincipal claimsPrincipal, string queryString, SecurityContext securityContext)
    {
        var json = await GetDashboardJson(new DashboardInfo
        {
            SessionId = sessionId.ToString(),
            PageId = pageId ?? string.Empty,
            Roles = roles?.ToList() ?? new List<string>(),
            AppToken = appToken ?? string.Empty,
            ClaimsPrincipal = claimsPrincipal?.ToSerializableClaimPrincipal() ?? new PowerShellUniversal.Security.ClaimsPrincipal(),
            QueryString = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(queryString).Select(m => new KeyValue { Key = m.Key, Value = m.Value.ToString() }).ToList(),
            SecurityContext = securityContext ?? new SecurityContext()
        });
        return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<Hashtable>(json);
    }

    public ValueTask<DashboardExecuteEndpointResponse> ExecuteEndpoint(DashboardExecuteEndpointRequest request) => Client.ExecuteEndpoint(request);

    public ValueTask RegisterEndpoint(RegisterEndpoint request) => Client.RegisterEndpoint(request);

    public async Task<string> FindAsset(string asset) => (await Client.FindAsset(new StringRequest(asset))).Value;

    public async Task RequestSessionState(string requestId, string body) => await Client.RequestStateResponse(new DashboardRequestStateResponse { RequestId = requestId, State = body });

    public async Task<bool> SessionExists(string sessionId) => (await Client.SessionExists(new StringRequest(sessionId))).Value;

    public async Task SetSessionId(string connectionId, string sessionId, string pageId) => await Client.SetSessionId(new DashboardSetSessionId { ConnectionId = connectionId, SessionId = sessionId, PageId = pageId });

    public async Task<StringRequest> GetTitle() => await Client.GetTitle();

    public async Task<string> GetFramework() => (await Client.GetFramework()).Value;

    public ValueTask<DashboardDiagnostics> GetDiagnostics() => Client.GetDiagnostics();

    public ValueTask<SessionDownload> GetDownload(DashboardDownloadRequest request) => Client.GetDownload(request);

    public ValueTask<List<ChildRunspace>> GetRunspaces() => Client.GetRunspaces();

    public ValueTask<List<ChildProcessAssembly>> GetAssemblies() => Client.GetAssemblies();

    public ValueTask ResetRunspacePool() => Client.ResetRunspacePool();

    public void Restart() => RestartAsync().GetAwaiter().GetResult();

    private IDashboardServer Client => _client ?? throw new InvalidOperationException($"The app {Dashboard.Name} is not running.");

    /// <summary>
    /// Where the app's hosts spool their downloads, one folder per server run.
    /// </summary>
    private static readonly string DownloadSpoolId = Guid.NewGuid().ToString("N");

    private void AddLog(string level, string message)
    {
        _logs.Enqueue($"{DateTime.UtcNow:O} [{level}] {message}");
        while (_logs.Count > MaxLogLines && _logs.TryDequeue(out _))
        {
        }

        // The console's app log view reloads on this notice.
        if (_services.GetService<Microsoft.AspNetCore.SignalR.IHubContext<UniversalDashboard.NotificationHub>>() is { } hub)
            _ = UniversalDashboard.NotificationHubExtensions.DashboardLogUpdated(hub, Dashboard.Id);
    }

    /// <summary>A line of the host's log: kept in the app's log and written to the server's.</summary>
    private ValueTask Log(LogLevel level, string message)
    {
        AddLog(level.ToString(), message);
        _logger.Log(level, "{Message}", message);
        return ValueTask.CompletedTask;
    }

    // IDashboardClient: the host's callbacks.

    ValueTask IDashboardClient.SetAgentInfo(AgentInformation agentInformation)
    {
        _agentInfo.TrySetResult(agentInformation.Port);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// No browser keeps a socket open to this server's pages, so websocket messages have no
    /// receiver; log lines among them go to the app's log.
    /// </summary>
    ValueTask IDashboardClient.SendWebsocket(DashboardWebsocketMessage message)
    {
        if (message.MessageType == "log")
            AddLog("Information", message.Data?.ToString());
        return ValueTask.CompletedTask;
    }

    ValueTask<StringRequest> IDashboardClient.SendWebsocketWithResult(DashboardWebsocketMessage message) => ValueTask.FromResult(new StringRequest(string.Empty));

    ValueTask IDashboardClient.StartupError(StringRequest message)
    {
        AddLog("Error", message.Value);
        _logger.LogError("The app failed to start. {Message}", message.Value);
        return ValueTask.CompletedTask;
    }

    ValueTask IDashboardClient.LogError(StringRequest logMessage) => Log(LogLevel.Error, logMessage.Value);

    ValueTask IDashboardClient.LogInfo(StringRequest logMessage) => Log(LogLevel.Information, logMessage.Value);

    ValueTask IDashboardClient.LogWarning(StringRequest logMessage) => Log(LogLevel.Warning, logMessage.Value);

    ValueTask IDashboardClient.StartupComplete()
    {
        AddLog("Information", "Startup complete.");
        return ValueTask.CompletedTask;
    }

    ValueTask IDashboardClient.SessionTimedOut(SessionTimedOut sessionTimedOut) => ValueTask.CompletedTask;
}
