/*
 * Hosts one PowerShell Universal app inside a child process and answers the host's calls for it.
 * StartupInfo stores the startup message. StartDashboard reads that message to build session
 * state, run the app's startup script in a runspace and keep the returned hashtable as JSON in
 * _dashboard. It then creates the PowerShellExecutionService and starts the endpoint scheduler.
 * Later calls such as GetDashboard, ExecuteEndpoint and GetDiagnostics work against the
 * _endpointService, _executionService and _dashboardHubProxy that StartDashboard left behind, so
 * they need a startup message and a completed start first. _semaphoreSlim serializes restarts, and
 * a restart reuses the same EndpointService and its SessionManager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PowerShellUniversal;
using UniversalDashboard;
using UniversalDashboard.Execution;
using UniversalDashboard.Interfaces;
using UniversalDashboard.Models;
using UniversalDashboard.Services;
using UniversalDashboard.Utilities;
using ExecutionContext = PowerShellUniversal.ExecutionContext;
using Process = System.Diagnostics.Process;
using System.Globalization;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using Serilog.Events;
using StackExchange.Profiling;
using System.Management.Automation.Runspaces;

namespace UniversalAutomation.Host
{
    public partial class UniversalDashboardService : IDashboardServer, IChildProcess
    {
        const string UploadTypeName = "PowerShellUniversal.Upload, PowerShellUniversal";
        /// <summary>
        /// Only stores the two clients; all services are created later by StartDashboard once a
        /// startup message has arrived.
        /// </summary>
        public UniversalDashboardService(IDashboardClient client, IClient universalClient)
        {
            _client = client;
            _universalClient = universalClient;
        }


        private IDashboardClient _client;
        private IClient _universalClient;
        private StateRequestService _stateRequestService;
        private DashboardHubProxy _dashboardHubProxy;
        /// <summary>
        /// Set by StartupInfo each time a startup message arrives; as an AutoResetEvent it releases
        /// one waiter per Set and then resets itself.
        /// </summary>
        private readonly AutoResetEvent _startInfoSent = new AutoResetEvent(false);
        /// <summary>
        /// Null until StartupInfo runs; StartDashboard, CleanUpOrphanedDownloadsAsync,
        /// ImportAppModule and ExecuteEndpoint all dereference it.
        /// </summary>
        private DashboardStartup _startupInfoMessage = null;
        private PowerShellExecutionService _executionService;
        private EndpointService _endpointService;
        /// <summary>
        /// JSON of the hashtable returned by the startup script, or null when the last start
        /// produced no app; GetDashboard sends an empty string in that case.
        /// </summary>
        private string _dashboard;
        /// <summary>
        /// Becomes true as soon as the startup script has been invoked, even if it returned
        /// nothing, so any later startup message triggers a full restart.
        /// </summary>
        private bool _isStarted;
        /// <summary>
        /// Initial count of one, so at most one StartDashboard body runs at a time and restarts
        /// never overlap.
        /// </summary>
        private readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1);
        /// <summary>
        /// Error-stream text collected when the startup script returned no app; cleared at the
        /// start of every StartDashboard run.
        /// </summary>
        private string _startupError;
        private string _title;
        private string _framework;
        /// <summary>
        /// PowerShell type names whose output ExecuteEndpoint refuses to serialize; only the first
        /// output object's type names are checked.
        /// </summary>
        private readonly string[] _blacklistTypes = new string[] { "System.ServiceProcess.ServiceController" };
        private ExecutionEnvironment _environment;
        /// <summary>
        /// Replaced on every start; cancelling the previous source stops the logger that was built
        /// with its token.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private AppLogger _appLogger;

        /// <summary>
        /// Turns a raw event body string into a typed value by trying, in order, bool, int,
        /// DateTime and JSON, and falls back to the original string. For example "\"42\"" becomes
        /// the int 42, and "007" stays the string "007".
        /// </summary>
        internal static object DeserializeEventData(string value)
        {
            if (value == null)
            {
                return null;
            }

            // Surrounding double quotes are stripped so a JSON string literal such as "\"42\"" can
            // still be read as a number or date; the int and date checks use only the trimmed
            // text.
            string trimmedValue = value.Trim('"');

            // The bool check runs on the untrimmed value, so a quoted "\"true\"" does not match
            // here and goes on to the later checks.
            if (bool.TryParse(value, out bool booleanResult))
            {
                return booleanResult;
            }

            if (int.TryParse(trimmedValue, out int intResult))
            {
                // Round-trip check: "007" parses to 7, but "7" differs from "007", so the trimmed
                // string is returned and the leading zeros survive.
                if (trimmedValue == intResult.ToString())
                {
                    return intResult;
                }

                return trimmedValue;
            }

            // RoundtripKind keeps a trailing Z or offset as the resulting DateTime's Kind instead
            // of converting to local time.
            if (DateTime.TryParse(trimmedValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime dateResult))
            {
                return dateResult;
            }

            // Anything left is parsed as JSON and converted to PowerShell-friendly objects.
            // Malformed JSON throws JsonReaderException and the raw, untrimmed string is returned.
            // Other exception types propagate to the caller.
            try
            {
                return RehydrateUploadValue(ConvertJsonToken(JToken.Parse(value)));
            }
            catch (JsonReaderException)
            {
                return value;
            }
        }

        /// <summary>
        /// Recursively maps a Json.NET token tree onto PowerShell values. For example {"a":[1,"x"]}
        /// becomes a PSObject whose note property a holds object[] { 1L, "x" }, because Json.NET
        /// stores JSON integers as long.
        /// </summary>
        private static object ConvertJsonToken(JToken token)
        {
            if (token is JObject obj)
            {
                var psObject = new PSObject();
                // Note properties are added in the JSON property order, so the PSObject lists them
                // in the same sequence.
                foreach (JProperty property in obj.Properties())
                {
                    psObject.Properties.Add(new PSNoteProperty(property.Name, ConvertJsonToken(property.Value)));
                }

                return psObject;
            }

            if (token is JArray arr)
            {
                // Each element is converted on its own, so nested objects inside arrays also
                // become PSObjects.
                return arr.Select(ConvertJsonToken).ToArray();
            }

            // Token kinds other than object, array and value convert to null.
            if (token is not JValue value)
            {
                return null;
            }

            // For JSON null, Value is null; otherwise it is the underlying primitive, such as
            // string, bool, long or double.
            return value.Value;
        }

        /// <summary>
        /// Builds or rebuilds the app: it replaces the logger, resets endpoints on a restart,
        /// builds initial session state, runs the startup script once, serializes the returned app
        /// and then starts the scheduler with a new execution service. Failures inside the main
        /// block are reported through _client (LogError and StartupError) instead of thrown. Code
        /// before that block, such as creating the logger from _startupInfoMessage, can still throw
        /// out of the method.
        /// </summary>
        public async ValueTask StartDashboard()
        {
            try
            {
                await _semaphoreSlim.WaitAsync();

                // Cancelling the previous token first stops the old AppLogger before it is
                // disposed and replaced.
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource = new CancellationTokenSource();

                _appLogger?.Dispose();
                _appLogger = null;

                // Requires _startupInfoMessage; this line sits outside the inner try, so a missing
                // message escapes to the caller after the semaphore is released.
                _appLogger = new AppLogger(_cancellationTokenSource.Token, Log, !_startupInfoMessage.DisableStartupLog, _startupInfoMessage.DashboardName);
                _appLogger.Start();

                // Cleared so GetStartupError does not report an error left over from a previous
                // start.
                _startupError = null;

                // Created only once and kept across restarts, so the SessionManager and its
                // sessions outlive each restart; DashboardHubProxy is rebuilt around the same
                // manager.
                if (_endpointService == null)
                {
                    _endpointService = new EndpointService(_client);
                }

                // On a restart, registered endpoints are reset and the old execution service,
                // which holds the old runspace factory, is disposed before the new one is built.
                if (_isStarted)
                {
                    await _endpointService.ResetAsync();

                    _executionService?.Dispose();
                    _executionService = null;
                }


                // Routes logging from EnvironmentConfigService into this start's startup log.
                EnvironmentConfigService.LogAction = _appLogger.LogStartup;

                try
                {
                    // Runs first, so files left in this app's download spool directory by an
                    // earlier run are deleted before any session can create new ones.
                    await CleanUpOrphanedDownloadsAsync();

                    _appLogger.LogStartup("Creating services.");

                    _stateRequestService = new StateRequestService();
                    _dashboardHubProxy = new DashboardHubProxy(_client, _endpointService.SessionManager);

                    _appLogger.LogStartup("Generating initial session state.");

                    var iss = EnvironmentConfigService.CreateSessionState(_startupInfoMessage.Environment);

                    _appLogger.LogStartup("Adding built in variables.");

                    // These variables are part of the initial session state, so every runspace
                    // created from it, including the startup runspace, can read them by name.
                    iss.Variables.Add(new SessionStateVariableEntry(Constants.JobSourceVariable, JobSource.App, string.Empty));
                    iss.Variables.Add(new SessionStateVariableEntry(Constants.EndpointService, _endpointService, string.Empty));
                    iss.Variables.Add(new SessionStateVariableEntry("CacheClient", _client, string.Empty));
                    iss.Variables.Add(new SessionStateVariableEntry("UniversalClient", _universalClient, string.Empty));
                    // Falls back to "AntDesign" when the startup message has no default theme.
                    iss.Variables.Add(new SessionStateVariableEntry("UDDefaultTheme", _startupInfoMessage.DefaultTheme ?? "AntDesign", string.Empty));
                    iss.Variables.Add(new SessionStateVariableEntry("DashboardId", _startupInfoMessage.DashboardId, string.Empty));
                    iss.Variables.Add(new SessionStateVariableEntry("PSUAppUsesDatabaseContent", _startupInfoMessage.UseDatabaseContent, string.Empty));
                    iss.Variables.Add(new SessionStateVariableEntry("DownloadSpoolId", _startupInfoMessage.DownloadSpoolId, string.Empty));
                    iss.Variables.Add(new SessionStateVariableEntry("PSUBasePath", _startupInfoMessage.BasePath, string.Empty));

                    UDRunspaceFactory runspaceFactory = null;
                    var runspaceEnvironment = _startupInfoMessage.Environment.Environment;
                    _environment = runspaceEnvironment;
                    // The pool environment copies only the four pooling-related settings of the
                    // app environment.
                    var poolEnvironment = CreateRunspaceEnvironment(runspaceEnvironment);

                    // File-based apps get their companion .psm1 imported here; database apps
                    // instead pass their module content to the runspace factory.
                    if (!_startupInfoMessage.UseDatabaseContent)
                    {
                        ImportAppModule(iss);
                    }

                    string moduleContent = _startupInfoMessage.UseDatabaseContent ? _startupInfoMessage.Dashboard?.ModuleContent : null;

                    var hostState = new HostState
                    {
                        EndpointService = _endpointService,
                        DashboardHub = _dashboardHubProxy,
                        StateRequestService = _stateRequestService,
                        DisableInteractiveHost = _startupInfoMessage.DisableInteractiveHost,
                        Client = _client
                    };

                    _appLogger.LogStartup("Creating runspace factory.");

                    runspaceFactory = new UDRunspaceFactory(_startupInfoMessage.DashboardName, iss, _universalClient, hostState, poolEnvironment, moduleContent);

                    // A single runspace from the factory runs the startup script; it is disposed
                    // when this block ends.
                    using (var runspace = await runspaceFactory.GetRunspaceAsync())
                    {
                        // Made the thread's default runspace so PowerShell code that runs during
                        // startup without an explicit runspace uses this one.
                        Runspace.DefaultRunspace = runspace.Runspace;

                        using (var ps = PowerShell.Create())
                        {
                            ps.Runspace = runspace.Runspace;

                            // Added as the first statement so debug output is shown for the whole
                            // startup script.
                            if (_startupInfoMessage.Debug)
                            {
                                ps.AddScript("$DebugPreference = 'Continue'");
                            }

                            // The environment's process startup script is dot-sourced before the
                            // app script, so its definitions are in scope when the app script
                            // runs.
                            if (_environment.ProcessStartupScript.IsNotNullOrEmpty())
                            {
                                ps.AddStatement().AddScript($". '{_environment.ProcessStartupScript}'");
                            }

                            // Picks the app source. A module and command from the environment win.
                            // Otherwise database apps run their stored content, and a null value
                            // throws and is reported by the general catch. Otherwise the startup
                            // script path is dot-sourced.
                            if (_startupInfoMessage.Environment.Module.IsNotNullOrEmpty())
                            {
                                ps.AddStatement().AddScript($"{_startupInfoMessage.Environment.Module}\\{_startupInfoMessage.Environment.Command}");
                            }
                            else if (_startupInfoMessage.UseDatabaseContent)
                            {
                                ps.AddStatement().AddScript(_startupInfoMessage.Dashboard?.Content ?? throw new InvalidOperationException("The database app has no startup content."));
                            }
                            else
                            {
                                ps.AddStatement().AddScript($". '{_startupInfoMessage.Environment.StartupScript}'");
                            }

                            _appLogger.LogStartup("Running app startup script.");

                            // Only the first Hashtable of the output is taken as the app
                            // definition; any further output is ignored.
                            var output = ps.Invoke<Hashtable>().FirstOrDefault();
                            // Set before output is checked, so a start that returned no app still
                            // counts as started for the next StartupInfo call.
                            _isStarted = true;

                            var startupError = new StringBuilder();

                            // Each error record contributes its message, script stack trace and
                            // exception text to startupError and is also logged to the host.
                            if (ps.HadErrors)
                            {
                                foreach (var error in ps.Streams.Error)
                                {
                                    startupError.AppendLine(error.ToString());
                                    await _client.LogError($"Startup: {error}");

                                    startupError.AppendLine(error.ScriptStackTrace.ToString());
                                    await _client.LogError($"Startup: {error.ScriptStackTrace}");

                                    if (error.Exception != null)
                                    {
                                        startupError.AppendLine(error.Exception.ToString());
                                        await _client.LogError($"Startup: {error.Exception.StackTrace}");
                                    }
                                }
                            }

                            // With no app returned, the error text is stored and the method
                            // returns early. The runspace is still disposed by the using block and
                            // the semaphore is released by the finally. No execution service is
                            // created, the scheduler is not started, and the "configuration
                            // complete" line is not logged.
                            if (output == null)
                            {
                                _dashboard = null;
                                await _client.LogError("Failed to get app. App was null. Make sure to return an app from your script.");
                                await _client.StartupError(new StringRequest("Error starting app. Please check logs for startup errors."));
                                _startupError = startupError.ToString();
                                return;
                            }
                            else
                            {
                                // For non-persistent runspaces, a new initial session state is
                                // built from the startup runspace and the original state. The
                                // factory is then replaced so later runspaces start from that
                                // state; the first factory is disposed.
                                if (!_startupInfoMessage.Environment.Environment.PersistentRunspace)
                                {
                                    _appLogger.LogStartup("Generating new session state from startup script.");

                                    var issPersist = UDRunspaceFactory.GenerateInitialSessionState(runspace.Runspace, iss);

                                    var persistFactory = new UDRunspaceFactory(_startupInfoMessage.DashboardName, issPersist, _universalClient, hostState, poolEnvironment, moduleContent);
                                    runspaceFactory.Dispose();
                                    runspaceFactory = persistFactory;
                                }

                                _appLogger.LogStartup("Serializing base app.");

                                _title = output["title"]?.ToString();
                                _framework = output["Framework"]?.ToString();
                                // The app hashtable is serialized once here with
                                // CustomContractResolver; GetDashboard returns this same string
                                // for every session.
                                _dashboard = JsonConvert.SerializeObject(output, Formatting.None, new JsonSerializerSettings() {ContractResolver = new CustomContractResolver()});
                                // References are dropped so the output and error text can be
                                // garbage collected while the service keeps running.
                                output = null;
                                startupError = null;
                            }
                        }

                        // The runspace installed as default above is disposed and the thread's
                        // default cleared before the pooled wrapper itself is disposed.
                        Runspace.DefaultRunspace?.Dispose();
                        Runspace.DefaultRunspace = null;

                    }

                    // Receives the final factory, which is the regenerated one when runspaces are
                    // not persistent.
                    _executionService = new PowerShellExecutionService(_dashboardHubProxy, _stateRequestService, runspaceFactory, _endpointService, _startupInfoMessage, _appLogger);

                    _appLogger.LogStartup("Starting scheduler.");

                    // Scheduled endpoints start only after the execution service exists, using the
                    // timeout from the startup message.
                    await _endpointService.StartSchedulerAsync(_endpointService, _startupInfoMessage.Timeout, _executionService);

                    // Signals the host that startup succeeded; the error paths send StartupError
                    // instead.
                    await _client.StartupComplete();

                    // Local references are cleared so the long-lived state is held only by the
                    // execution service and factory.
                    iss = null;
                    runspaceFactory = null;
                    runspaceEnvironment = null;
                    moduleContent = null;
                    hostState = null;
                }
                catch (ActionPreferenceStopException ex)
                {
                    await _client.LogError($"Failed to get dashboard. ");
                    await _client.LogError(ex.ErrorRecord.ToString());
                    await _client.LogError(ex.ErrorRecord.ScriptStackTrace);
                    await _client.StartupError(new StringRequest(string.Empty));
                }
                catch (Exception ex)
                {
                    await _client.LogError($"Failed to get dashboard. {ex.Message} {ex.GetType()}");
                    await _client.LogError(ex.StackTrace);
                    await _client.LogError("Inner Exception: " + ex.InnerException?.GetType());
                    await _client.StartupError(new StringRequest(string.Empty));
                }

                // Reached after success and after either catch, but not after the early return for
                // a null app.
                _appLogger.LogStartup("Dashboard configuration complete.");
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Deletes every file directly inside this app's download spool directory; subdirectories
        /// are not enumerated.
        /// </summary>
        private async Task CleanUpOrphanedDownloadsAsync()
        {
            string downloadDirectory = DashboardDownloadSpool.GetDirectory(_startupInfoMessage.DownloadSpoolId, _startupInfoMessage.DashboardId);

            foreach (string file in Directory.EnumerateFiles(downloadDirectory))
            {
                // A file that is locked or not accessible only produces a warning, and the loop
                // moves on to the next file.
                try
                {
                    File.Delete(file);
                }
                catch (IOException e)
                {
                    await _client.LogWarning($"Failed to delete orphaned dashboard download: {e.Message}");
                }
                catch (UnauthorizedAccessException e)
                {
                    await _client.LogWarning($"Failed to delete orphaned dashboard download: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Imports a module that sits next to the startup script and shares its base name. For
        /// example, apps\main.ps1 leads to apps\main.psm1, or apps/main.psm1 on non-Windows hosts.
        /// Nothing is imported when there is no startup script or the file does not exist.
        /// </summary>
        private void ImportAppModule(InitialSessionState init)
        {
            if (!_startupInfoMessage.Environment.StartupScript.IsNotNullOrEmpty())
            {
                return;
            }

            var scriptPath = Path.ChangeExtension(_startupInfoMessage.Environment.StartupScript, ".psm1");

            if (scriptPath == null)
            {
                return;
            }

            // Backslashes are turned into forward slashes on non-Windows systems so paths written
            // with Windows separators still resolve.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                scriptPath = scriptPath.Replace("\\", "/");
            }

            if (!File.Exists(scriptPath))
            {
                return;
            }

            _appLogger.LogStartup($"Loading app module at {scriptPath}.");

            init.ImportPSModule(new[] { scriptPath });
        }

        /// <summary>
        /// Stores the startup message and signals _startInfoSent. When the app has already started
        /// once, it also restarts the app at once. Exceptions are returned as message plus stack
        /// trace in the StringRequest instead of thrown. Otherwise the current startup error text
        /// is returned, or an empty string.
        /// </summary>
        public async ValueTask<StringRequest> StartupInfo(DashboardStartup request)
        {
            try
            {
                _startupInfoMessage = request;

                _startInfoSent.Set();

                if (_isStarted)
                {
                    await StartDashboard();
                }
            }
            catch (Exception ex)
            {
                return new StringRequest(ex.Message + Environment.NewLine + ex.StackTrace);
            }

            return new StringRequest(_startupError ?? string.Empty);

        }

        /// <summary>
        /// Returns an empty SessionDownload when the session is unknown or the download id is not
        /// found; otherwise it returns the download produced by TryTakeDownload.
        /// </summary>
        public async ValueTask<SessionDownload> GetDownload(DashboardDownloadRequest request)
        {
            await Task.CompletedTask;

            var session = _endpointService.SessionManager.GetSession(request.SessionId);

            if (session == null)
            {
                return new SessionDownload();
            }

            // This value is always replaced by the out argument of TryTakeDownload below.
            var download = new SessionDownload();

            if (!session.TryTakeDownload(request.Id, out download))
            {
                return new SessionDownload();
            }

            return download;
        }

        /// <summary>
        /// Records the page's SignalR connection id on the session and on the hub proxy so later
        /// pushes for that session reach the right connection. Unknown sessions are ignored.
        /// </summary>
        public async ValueTask SetSessionId(DashboardSetSessionId request)
        {
            await Task.CompletedTask;

            var session = _endpointService.SessionManager.GetSession(request.SessionId);

            if (session == null)
            {
                return;
            }

            session.Pages[request.PageId].ConnectionId = request.ConnectionId;
            _dashboardHubProxy.SetConnectionId(request.ConnectionId, request.SessionId);
        }

        /// <summary>
        /// Passes a client's reply to StateRequestService under its request id, so the waiting
        /// request for that id can complete.
        /// </summary>
        public async ValueTask RequestStateResponse(DashboardRequestStateResponse request)
        {
            await Task.CompletedTask;
            _stateRequestService.Set(request.RequestId, request.State);
        }

        /// <summary>
        /// Starts a session for each page load with the caller's identity, token and query data,
        /// then returns the app JSON serialized at startup, or an empty string if startup failed.
        /// </summary>
        public async ValueTask<StringRequest> GetDashboard(DashboardInfo request)
        {
            await Task.CompletedTask;

            _endpointService.SessionManager.StartSession(request.SessionId, request.PageId, request.ClaimsPrincipal, request.AppToken, request.ApiUrl, request.QueryString, request.SecurityContext);

            return string.IsNullOrEmpty(_dashboard) ? new StringRequest(string.Empty) : new StringRequest(_dashboard);
        }

        /// <summary>
        /// Copies only the persistence, recycling, runspace-count and startup-script settings into
        /// a new environment for the runspace pool.
        /// </summary>
        static internal ExecutionEnvironment CreateRunspaceEnvironment(ExecutionEnvironment environment)
        {
            return new ExecutionEnvironment
            {
                PersistentRunspace = environment.PersistentRunspace,
                RunspaceRecycling = environment.RunspaceRecycling,
                MaxRunspaces = environment.MaxRunspaces,
                StartupScripts = environment.StartupScripts
            };
        }

        /// <summary>
        /// The title comes from the app hashtable and may be null when the app has no title or
        /// startup failed.
        /// </summary>
        public async ValueTask<StringRequest> GetTitle()
        {
            await Task.CompletedTask;
            return new StringRequest(_title);
        }

        public async ValueTask<StringRequest> GetFramework()
        {
            await Task.CompletedTask;
            return new StringRequest(_framework ?? string.Empty);
        }

        public async ValueTask<StringRequest> GetStartupError()
        {
            await Task.CompletedTask;
            return new StringRequest(string.IsNullOrEmpty(_startupError) ? string.Empty : _startupError);
        }

        /// <summary>
        /// Runs one endpoint for a client event. Inline content becomes a temporary endpoint under
        /// a new GUID name, and static values are returned at once. Otherwise an ExecutionContext
        /// is built from the request and the session-scoped endpoint is located. Roles are checked
        /// and the endpoint runs through the execution service. Its output is serialized to JSON,
        /// and every failure comes back as a TerminatingError response.
        /// </summary>
        public async ValueTask<DashboardExecuteEndpointResponse> ExecuteEndpoint(DashboardExecuteEndpointRequest request)
        {
            await Task.CompletedTask;
            string endpointId = request.EndpointId;
            try
            {
                // Inline script content is registered as an ad-hoc endpoint with a random GUID
                // name, which then replaces the requested id for lookups.
                if (!string.IsNullOrEmpty(request.Content))
                {
                    var adHocEndpoint = new UniversalDashboard.Models.Endpoint(request.Content)
                    {
                        Name = Guid.NewGuid().ToString()
                    };

                    endpointId = adHocEndpoint.Name;

                    _endpointService.Register(adHocEndpoint);
                }

                var universalEndpoint = _endpointService.Get(endpointId);

                // Endpoints with a static value skip context building, role checks and execution
                // entirely.
                if (universalEndpoint?.StaticValue != null)
                {
                    return new DashboardExecuteEndpointResponse {Data = universalEndpoint.StaticValue};
                }

                var executionContext = new ExecutionContext
                {
                    Item = request.Item
                };

                using (MiniProfiler.Current.Step("DashboardService.SetupExecutionContext"))
                {
                    if (!string.IsNullOrEmpty(request.UserName))
                    {
                        executionContext.Variables.Add("user", request.UserName);
                    }

                    if (!string.IsNullOrEmpty(request.Location))
                    {
                        // Location arrives as Base64-encoded UTF-8 JSON; invalid Base64 or JSON
                        // throws and ends in the outer catch.
                        var location = JsonConvert.DeserializeObject<Location>(Encoding.UTF8.GetString(Convert.FromBase64String(request.Location)));

                        executionContext.Variables.Add("Location", location);
                    }

                    executionContext.Variables.Add("DashboardName", _startupInfoMessage.DashboardName);
                    executionContext.Variables.Add("UDApp", _startupInfoMessage.Dashboard);

                    if (request.ClaimsPrincipal != null)
                    {
                        executionContext.ClaimsPrincipal = request.ClaimsPrincipal;
                    }

                    // Uploads are grouped by field name. One upload named "body" is stored in
                    // Files["body"] and Files["EventData"] and set as $EventData. Two uploads
                    // named "body" become an Upload array in $EventData and $Body, with no Files
                    // entry. For any other name, only the first upload is kept.
                    foreach (var grp in request.Uploads.GroupBy(m => m.Name))
                    {
                        var uploads = grp.Select(m => new Upload { Name = m.Value.Name, ContentType = m.Value.ContentType, FileName = m.Value.FileName }).ToArray();

                        var array = grp.Key.Equals("body", StringComparison.OrdinalIgnoreCase) && uploads.Length > 1;

                        if (!array && !executionContext.Files.ContainsKey(grp.Key) && uploads.Length != 0)
                        {
                            executionContext.Files.Add(grp.Key, uploads[0]);
                        }

                        if (grp.Key.Equals("body", StringComparison.OrdinalIgnoreCase))
                        {
                            var eventData = uploads.Length == 1 ? (object)uploads[0] : uploads;
                            executionContext.Variables.Add("EventData", eventData);

                            if (array)
                            {
                                executionContext.Variables.Add("Body", uploads);
                            }

                            if (!executionContext.Files.ContainsKey("EventData") && uploads.Length == 1)
                            {
                                executionContext.Files.Add("EventData", uploads[0]);
                            }
                        }
                    }

                    // Entries added above take priority; a request variable, header, query value
                    // or cookie whose key already exists is skipped rather than overwriting it.
                    foreach (var item in request.Variables)
                    {
                        if (!executionContext.Variables.ContainsKey(item.Key))
                        {
                            executionContext.Variables.Add(item.Key, item.Value);
                        }
                    }

                    foreach (var item in request.Headers)
                    {
                        if (!executionContext.Headers.ContainsKey(item.Key))
                        {
                            executionContext.Headers.Add(item.Key, item.Value);
                        }
                    }

                    foreach (var item in request.Query)
                    {
                        if (!executionContext.Query.ContainsKey(item.Key))
                        {
                            executionContext.Query.Add(item.Key, item.Value);
                        }
                    }

                    foreach (var item in request.Cookies)
                    {
                        if (!executionContext.Cookies.ContainsKey(item.Key))
                        {
                            executionContext.Cookies.Add(item.Key, item.Value);
                        }
                    }

                    // The key match is case-sensitive; a "body" variable is decoded with
                    // DeserializeEventData and exposed as $EventData.
                    var body = request.Variables.FirstOrDefault(m => m.Key.Equals("body"));

                    if (body != null)
                    {
                        using (MiniProfiler.Current.Step("DashboardService.DeserializeBody"))
                        {
                            executionContext.Variables.Add("EventData", DeserializeEventData(body.Value));
                        }
                    }
                }

                AbstractEndpoint endpoint = null;

                // Endpoints are looked up with the session and page, so page-scoped endpoints
                // resolve for the right session; a missing endpoint yields EndpointNotFound.
                if (!string.IsNullOrEmpty(endpointId))
                {
                    using (MiniProfiler.Current.Step("DashboardService.LocateEndpoint"))
                    {
                        endpoint = _endpointService.Get(endpointId, request.SessionId, request.PageId);

                        if (endpoint == null)
                        {
                            return new DashboardExecuteEndpointResponse {Type = ExecutionResultType.EndpointNotFound};
                        }

                        executionContext.SessionId = request.SessionId;
                        executionContext.PageId = request.PageId;

                        // EventId carries the id from the request, not the GUID name given to an
                        // ad-hoc endpoint.
                        executionContext.Variables.Add("EventId", request.EndpointId);
                        executionContext.Variables.Add("PageId", request.PageId);
                    }
                }

                executionContext.Roles = request.Roles.ToArray();

                using (MiniProfiler.Current.Step("DashboardService.ValidateRoles"))
                {
                    // The role check applies only when the endpoint lists at least one non-empty
                    // role. Names are compared in lower case, so roles ["Admin"] against user
                    // roles ["admin"] are allowed, and no overlap returns NotAuthorized.
                    if (endpoint.Role != null)
                    {
                        if (endpoint.Role.Any(m => !string.IsNullOrEmpty(m)))
                        {
                            if (executionContext.Roles?.Select(m => m.ToLower()).Intersect(endpoint.Role.Select(m => m.ToLower())).Any() == false)
                            {
                                return new DashboardExecuteEndpointResponse {Type = ExecutionResultType.NotAuthorized};
                            }
                        }
                    }
                }

                try
                {
                    var result = new List<string>();

                    // Elapsed time feeds the endpoint's moving average, which is updated only when
                    // execution returns without throwing; GetDiagnostics reports that average.
                    var sw = new Stopwatch();
                    sw.Start();
                    var output = await _executionService.ExecuteEndpoint(executionContext, endpoint, result);
                    endpoint.AverageExecutionTime = endpoint.MovingAverage.NextValue(sw.ElapsedMilliseconds);

                    using (MiniProfiler.Current.Step("DashboardService.PrepareResponse"))
                    {
                        // When the first output object is a string, that string alone becomes the
                        // response data and any other output is dropped.
                        var first = output.FirstOrDefault()?.BaseObject as string;
                        string json;

                        if (first == null)
                        {
                            var items = output.Where(m => m != null).Select(m => m.BaseObject).ToList();

                            // A single non-null output item whose text parses as a bool is
                            // serialized as a bare true or false.
                            if (items.Count == 1 && bool.TryParse(items[0].ToString(), out bool booleanResult))
                            {
                                json = JsonConvert.SerializeObject(booleanResult, Formatting.None, new JsonSerializerSettings
                                {
                                    ContractResolver = new CustomContractResolver(),
                                    NullValueHandling = NullValueHandling.Ignore,
                                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                                });
                            }
                            else
                            {
                                var firstOutput = output.FirstOrDefault();
                                // Only the first output object's type names are checked; a match
                                // raises an exception that the catch below turns into a
                                // TerminatingError.
                                if (firstOutput != null && firstOutput.TypeNames.Any(m => _blacklistTypes.Contains(m)))
                                {
                                    throw new Exception("Serializing this type is not supported. Use Select-Object to limit the properties returned.");
                                }

                                // All other output is serialized as a JSON array of base objects,
                                // even a single object, with nulls and reference loops ignored.
                                json = JsonConvert.SerializeObject(items, Formatting.None, new JsonSerializerSettings
                                {
                                    ContractResolver = new CustomContractResolver(),
                                    NullValueHandling = NullValueHandling.Ignore,
                                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                                });
                            }
                        }
                        else
                        {
                            json = first;
                        }

                        var executeResult = new DashboardExecuteEndpointResponse
                        {
                            Data = json,
                            Type = ExecutionResultType.Success
                        };

                        // Non-terminating errors collected during execution are logged to the host
                        // and returned with the successful result.
                        foreach (var item in result)
                        {
                            await _client.LogError(item);
                            executeResult.NonTerminatingErrors.Add(item);
                        }

                        return executeResult;
                    }
                }
                catch (Exception e)
                {
                    return new DashboardExecuteEndpointResponse
                    {
                        ExtendedErrorMessage = e.Message,
                        ExtendedErrorStackTrace = e.StackTrace,
                        Type = ExecutionResultType.TerminatingError
                    };
                }
                finally
                {
                    // Once execution has been attempted, the ad-hoc endpoint is unregistered
                    // whether it succeeded or threw.
                    if (!string.IsNullOrEmpty(request.Content))
                    {
                        using (MiniProfiler.Current.Step("DashboardService.UnregisterEndpoint"))
                        {
                            _endpointService.Unregister(endpointId);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                return new DashboardExecuteEndpointResponse
                {
                    ExtendedErrorMessage = e.Message,
                    ExtendedErrorStackTrace = e.StackTrace,
                    Type = ExecutionResultType.TerminatingError
                };
            }
        }

        /// <summary>
        /// Returns an empty string when AssetService has no asset for the path, so callers never
        /// receive null.
        /// </summary>
        public async ValueTask<StringRequest> FindAsset(StringRequest message)
        {
            await Task.CompletedTask;

            var assetPath = message.Value;

            var asset = AssetService.Instance.FindAsset(assetPath);

            if (string.IsNullOrEmpty(asset))
            {
                return new StringRequest(string.Empty);
            }

            return new StringRequest(asset);
        }

        public async ValueTask<BoolRequest> SessionExists(StringRequest id)
        {
            await Task.CompletedTask;
            return new BoolRequest(_endpointService.SessionManager.SessionExists(id.Value));
        }

        /// <summary>
        /// Reports every registered endpoint and each session's own endpoints, all tagged with this
        /// process id. Average execution times are truncated to whole milliseconds. Memory is the
        /// process's private memory size in bytes.
        /// </summary>
        public async ValueTask<DashboardDiagnostics> GetDiagnostics()
        {
            await Task.CompletedTask;

            var diagnostics = new DashboardDiagnostics();

            using var process = Process.GetCurrentProcess();

            foreach (var endpoint in _endpointService.Endpoints.Values)
            {
                var dashboardEndpoint = new DashboardEndpoint();
                dashboardEndpoint.Id = endpoint.Name;
                dashboardEndpoint.AverageExecutionTime = (int)endpoint.AverageExecutionTime;
                dashboardEndpoint.ProcessId = process.Id;

                diagnostics.Endpoints.Add(dashboardEndpoint);
            }

            foreach (var session in _endpointService.SessionManager.Sessions.Values)
            {
                var universalSession = new PowerShellUniversal.Session();
                universalSession.Id = session.Id;
                // The user name is set only when the session's principal has a non-empty identity
                // name.
                if (!string.IsNullOrEmpty(session.ClaimsPrincipal?.Identity?.Name))
                {
                    universalSession.UserName = session.ClaimsPrincipal?.Identity?.Name;
                }
                universalSession.LastTouched = session.LastTouched;

                foreach (var item in session.GetEndpoints())
                {
                    var dashboardEndpoint = new DashboardEndpoint();
                    dashboardEndpoint.Id = item.Name;
                    dashboardEndpoint.AverageExecutionTime = (int)item.AverageExecutionTime;
                    dashboardEndpoint.ProcessId = process.Id;

                    universalSession.Endpoints.Add(dashboardEndpoint);
                }

                diagnostics.Sessions.Add(universalSession);

                foreach (var page in session.Pages.Keys)
                {
                    universalSession.Pages.Add(page);
                }
            }

            diagnostics.Memory = process.PrivateMemorySize64;

            return diagnostics;
        }

        /// <summary>
        /// Callback given to AppLogger: each log message goes to the websocket as a "log" message
        /// for its client id, then to the Universal client.
        /// </summary>
        private async Task Log(AgentLogMessage message)
        {
            await _client.SendWebsocket(new DashboardWebsocketMessage { MessageType = "log", Data = message.Message, ClientId = message.ClientId });
            await _universalClient.Log(message);
        }

        public async ValueTask<List<ChildRunspace>> GetRunspaces()
        {
            await Task.CompletedTask;
            return RunspaceTools.GetRunspaces();
        }


        public async ValueTask<List<ChildProcessAssembly>> GetAssemblies()
        {
            await Task.CompletedTask;

            return AppDomain.CurrentDomain.GetAssemblies().Select(a => new ChildProcessAssembly
            {
                Name = a.GetName().Name,
                Version = a.GetName().Version.ToString(),
                Path = a.Location
            })
                .ToList();
        }

        /// <summary>
        /// Restarts are not supported through this method; a new startup message through
        /// StartupInfo restarts the app instead.
        /// </summary>
        public void Restart()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Does nothing before the first successful start, because the execution service is still
        /// null then.
        /// </summary>
        public async ValueTask ResetRunspacePool()
        {
            await Task.CompletedTask;
            _executionService?.ResetRunspacePool();
        }

        /// <summary>
        /// Forwards to the execution service that StartDashboard creates, so it relies on a
        /// completed start.
        /// </summary>
        public async ValueTask RegisterEndpoint(RegisterEndpoint request)
        {
            await _executionService.RegisterEndpoint(request);
        }

        /// <summary>
        /// Cancels the current token, which stops the AppLogger, then stops the endpoint service.
        /// The finally block disposes the execution service and logger even if stopping throws.
        /// _cancellationTokenSource is created by StartDashboard, so shutdown relies on at least
        /// one start having run.
        /// </summary>
        public async ValueTask ShutdownAsync(CancellationToken cancellationToken = default)
        {
            _cancellationTokenSource.Cancel();

            try
            {
                if (_endpointService != null)
                {
                    await _endpointService.StopAsync(cancellationToken);
                }
            }
            finally
            {
                _executionService?.Dispose();
                _appLogger?.Dispose();
                _appLogger = null;
            }
        }

        /// <summary>
        /// True when the type name appears exactly, case-sensitively, in _blacklistTypes.
        /// </summary>
        private bool IsBlackListedType(string m)
        {
            return _blacklistTypes.Contains(m);
        }
    }
}
