// Stand-in for the app (dashboard) framework that the host's app (--dashboard) and test (--test) modes load. The
// framework is not in the tree nor on any registry; these are the members the host's files call. The app engine here
// is plain: it keeps endpoints, sessions and request state in memory and runs an endpoint's script in a runspace of
// the app's pool; rendering and scheduling are not part of it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Threading;
using System.Threading.Tasks;
using PowerShellUniversal;
using UniversalDashboard.Interfaces;
using UniversalDashboard.Models;
using SessionState = UniversalDashboard.Models.SessionState;

namespace PowerShellUniversal
{
    /// <summary>
    /// What an endpoint runs with: its variables, the request's headers, query, cookies and files,
    /// and the caller's session, page and roles.
    /// </summary>
    public class ExecutionContext
    {
        public PsuItem Item { get; set; }
        public Dictionary<string, object> Variables { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Upload> Files { get; } = new Dictionary<string, Upload>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Query { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Cookies { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string SessionId { get; set; }
        public string PageId { get; set; }
        public string[] Roles { get; set; }
        public PowerShellUniversal.Security.ClaimsPrincipal ClaimsPrincipal { get; set; }
    }
}

namespace UniversalDashboard.Services
{
    /// <summary>
    /// The services an app's runspaces share.
    /// </summary>
    public class HostState
    {
        public HostState()
        {
        }

        public HostState(PSUExecutionContext executionContext)
        {
            ExecutionContext = executionContext;
        }

        public PSUExecutionContext ExecutionContext { get; }
        public EndpointService EndpointService { get; set; }
        public DashboardHubProxy DashboardHub { get; set; }
        public StateRequestService StateRequestService { get; set; }
        public bool DisableInteractiveHost { get; set; }
        public IDashboardClient Client { get; set; }
    }

    /// <summary>
    /// Component state the browser sent back, by request id.
    /// </summary>
    public class StateRequestService
    {
        private readonly ConcurrentDictionary<string, string> _states = new ConcurrentDictionary<string, string>();

        public void Set(string requestId, string state) => _states[requestId] = state;

        public string Get(string requestId) => _states.TryRemove(requestId, out var state) ? state : null;
    }

    /// <summary>
    /// Maps the browser connections to their sessions.
    /// </summary>
    public class DashboardHubProxy
    {
        private readonly ConcurrentDictionary<string, string> _connections = new ConcurrentDictionary<string, string>();

        public DashboardHubProxy(IDashboardClient client, ISessionManager sessionManager)
        {
            Client = client;
            SessionManager = sessionManager;
        }

        public IDashboardClient Client { get; }

        public ISessionManager SessionManager { get; }

        public void SetConnectionId(string connectionId, string sessionId) => _connections[connectionId] = sessionId;
    }

    /// <summary>
    /// The app's endpoints by name, and its sessions.
    /// </summary>
    public class EndpointService : IEndpointService
    {
        public EndpointService(IDashboardClient client)
        {
            Client = client;
        }

        public IDashboardClient Client { get; }

        public ConcurrentDictionary<string, AbstractEndpoint> Endpoints { get; } = new ConcurrentDictionary<string, AbstractEndpoint>();

        public SessionManager SessionManager { get; } = new SessionManager();

        ISessionManager IEndpointService.SessionManager => SessionManager;

        public void Register(AbstractEndpoint callback) => Endpoints[callback.Name] = callback;

        public AbstractEndpoint Get(string name) => name != null && Endpoints.TryGetValue(name, out var endpoint) ? endpoint : null;

        /// <summary>
        /// An endpoint run in a session's page is recorded on that page, so the session lists the
        /// endpoints it has used.
        /// </summary>
        public AbstractEndpoint Get(string name, string sessionId, string connectionId)
        {
            var endpoint = Get(name);
            var session = endpoint == null || connectionId == null ? null : SessionManager.GetSession(sessionId);
            if (session != null)
                session.Pages.GetOrAdd(connectionId, id => new PageState { Id = id, SessionId = sessionId }).Endpoints[name] = endpoint;
            return endpoint;
        }

        public void Unregister(string name) => Endpoints.TryRemove(name, out _);

        public void Unregister(string name, string sessionId, string connectionId) => Unregister(name);

        public IEnumerable<AbstractEndpoint> GetScheduledEndpoints() => Enumerable.Empty<AbstractEndpoint>();

        public Task ResetAsync()
        {
            Endpoints.Clear();
            SessionManager.Sessions.Clear();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Scheduled endpoints are not run by this stand-in.
        /// </summary>
        public Task StartSchedulerAsync(EndpointService endpointService, int timeout, Execution.PowerShellExecutionService executionService) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    /// <summary>
    /// Sessions by id with the endpoints each page has used; page variables are not kept by this stand-in.
    /// </summary>
    public class SessionManager : ISessionManager
    {
        public ConcurrentDictionary<string, SessionState> Sessions { get; } = new ConcurrentDictionary<string, SessionState>();

        public SessionState StartSession(string id, string pageId, System.Security.Claims.ClaimsPrincipal claimsPrincipal, string appToken, string apiUrl, List<KeyValue> queryString, SecurityContext securityContext)
        {
            return Sessions.GetOrAdd(id, _ => new SessionState { Id = id, ClaimsPrincipal = claimsPrincipal });
        }

        /// <summary>
        /// The server sends the user as a serializable principal; sessions hold the .NET one.
        /// </summary>
        public SessionState StartSession(string id, string pageId, PowerShellUniversal.Security.ClaimsPrincipal claimsPrincipal, string appToken, string apiUrl, List<KeyValue> queryString, SecurityContext securityContext)
        {
            var identity = new System.Security.Claims.ClaimsIdentity(
                claimsPrincipal?.Claims?.Select(c => new System.Security.Claims.Claim(c.Type, c.Value ?? string.Empty)) ?? Enumerable.Empty<System.Security.Claims.Claim>(),
                claimsPrincipal?.Identity?.Name == null ? null : "PowerShellUniversal",
                System.Security.Claims.ClaimTypes.Name, System.Security.Claims.ClaimTypes.Role);
            if (claimsPrincipal?.Identity?.Name != null && !identity.HasClaim(c => c.Type == System.Security.Claims.ClaimTypes.Name))
            {
                identity.AddClaim(new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Name, claimsPrincipal.Identity.Name));
            }

            return StartSession(id, pageId, new System.Security.Claims.ClaimsPrincipal(identity), appToken, apiUrl, queryString, securityContext);
        }

        public void EndSession(string id, string connectionId) => Sessions.TryRemove(id, out _);

        public bool SessionExists(string id) => id != null && Sessions.ContainsKey(id);

        public SessionState GetSession(string id) => id != null && Sessions.TryGetValue(id, out var session) ? session : null;

        public PageState GetPage(string sessionId, string pageId) => null;

        public object GetVariable(string sessionId, string pageId, string name) => null;

        public void SetVariable(string sessionId, string pageId, string name, object value)
        {
        }

        public bool VariableExists(string sessionId, string pageId, string name) => false;

        public void RemoveVariable(string sessionId, string pageId, string name)
        {
        }

        public SessionState GetSessionByConnectionId(string connectionId) => null;

        public PageState GetPageByConnectionId(string connectionId) => null;

        public Task ClearTimedOutSessionsAsync(TimeSpan timespan) => Task.CompletedTask;
    }

    /// <summary>
    /// The app's startup log: each line goes to the server's log for the app.
    /// </summary>
    public class AppLogger : IDisposable
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Func<AgentLogMessage, Task> _log;
        private readonly bool _logStartup;
        private readonly string _appName;

        public AppLogger(CancellationToken cancellationToken, Func<AgentLogMessage, Task> log, bool logStartup, string appName)
        {
            _cancellationToken = cancellationToken;
            _log = log;
            _logStartup = logStartup;
            _appName = appName;
        }

        public void Start()
        {
        }

        public void LogStartup(string message)
        {
            if (_logStartup && !_cancellationToken.IsCancellationRequested)
            {
                _log(new AgentLogMessage { Level = AgentLogLevel.Information, Message = message, Feature = "App", Resource = _appName });
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The framework's client-side assets; this stand-in ships none.
    /// </summary>
    public class AssetService
    {
        public static AssetService Instance { get; } = new AssetService();

        public string FindAsset(string assetPath) => null;
    }
}

namespace UniversalDashboard.Models
{
    /// <summary>
    /// The browser's location when an app event was raised.
    /// </summary>
    public class Location
    {
        public string Href { get; set; }
        public string Host { get; set; }
        public string Hostname { get; set; }
        public string Pathname { get; set; }
        public string Port { get; set; }
        public string Protocol { get; set; }
        public string Search { get; set; }
        public string Hash { get; set; }
    }
}

namespace UniversalDashboard.Utilities
{
    /// <summary>
    /// Where an app's downloads are spooled (the folder is made when first asked for).
    /// </summary>
    public static class DashboardDownloadSpool
    {
        public static string GetDirectory(string spoolId, long dashboardId)
        {
            var directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PowerShellUniversal", "Downloads", spoolId ?? string.Empty, dashboardId.ToString(CultureInfo.InvariantCulture));
            System.IO.Directory.CreateDirectory(directory);
            return directory;
        }
    }
}

namespace UniversalDashboard.Execution
{
    using UniversalDashboard.Services;

    /// <summary>
    /// Runs an endpoint's script in a runspace of the app's pool, with the context's variables set.
    /// </summary>
    public class PowerShellExecutionService : IDisposable
    {
        private readonly UDRunspaceFactory _runspaceFactory;
        private readonly EndpointService _endpointService;

        public PowerShellExecutionService(DashboardHubProxy hubProxy, StateRequestService stateRequestService, UDRunspaceFactory runspaceFactory, EndpointService endpointService, DashboardStartup startup, AppLogger appLogger)
        {
            _runspaceFactory = runspaceFactory;
            _endpointService = endpointService;
        }

        public async Task<IEnumerable<PSObject>> ExecuteEndpoint(PowerShellUniversal.ExecutionContext context, AbstractEndpoint endpoint, List<string> errors)
        {
            using var runspace = await _runspaceFactory.GetRunspaceAsync();
            using var powerShell = PowerShell.Create();
            runspace.SetRunspace(powerShell);
            foreach (var variable in context.Variables)
            {
                powerShell.Runspace.SessionStateProxy.SetVariable(variable.Key, variable.Value);
            }

            powerShell.AddScript((endpoint as UniversalDashboard.Models.Endpoint)?.GetScriptBlock()?.ToString() ?? string.Empty);
            var output = powerShell.Invoke();
            errors.AddRange(powerShell.Streams.Error.Select(e => e.ToString()));
            return output;
        }

        public Task RegisterEndpoint(RegisterEndpoint request) => Task.CompletedTask;

        public void ResetRunspacePool() => _runspaceFactory.ResetPool();

        public void Dispose() => _runspaceFactory.Dispose();
    }

    /// <summary>
    /// The PowerShell host of an app's runspaces; it has no user interface.
    /// </summary>
    public class UDHost : PSHost
    {
        private readonly PSObject _privateData;

        public UDHost(HostState hostState)
        {
            HostState = hostState;
            _privateData = hostState.ExecutionContext is null ? null : PSObject.AsPSObject(hostState.ExecutionContext);
        }

        public HostState HostState { get; }
        public override CultureInfo CurrentCulture => CultureInfo.CurrentCulture;
        public override CultureInfo CurrentUICulture => CultureInfo.CurrentUICulture;
        public override Guid InstanceId { get; } = Guid.NewGuid();
        public override string Name => "PowerShell Universal App";
        public override PSHostUserInterface UI => null;
        public override Version Version => PowerShellUniversalHostVersion.Current;
        public override PSObject PrivateData => _privateData;
        public override void EnterNestedPrompt() { }
        public override void ExitNestedPrompt() { }
        public override void NotifyBeginApplication() { }
        public override void NotifyEndApplication() { }
        public override void SetShouldExit(int exitCode) { }
    }
}
