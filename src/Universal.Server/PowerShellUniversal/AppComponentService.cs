/*
 * Turns PowerShell page scripts into designer components and builds live components from them. Two
 * runspace pools are kept: one exposes this service as a session variable and runs the real
 * component commands, and a plain one is used to look up extension commands and to run page
 * scripts. GenerateProxyFunction stores a proxy for a command whose body calls
 * Get-ParameterMetadata instead of the command, so when DeserializeComponents runs a page script,
 * each proxied call yields a DesignerComponent holding the command name and its bound parameters.
 * Each captured component is then built for real by CreateComponent, which recurses into nested
 * components. Proxies must be generated before DeserializeComponents for those commands to be
 * captured rather than run.
 */
using System.Collections.Concurrent;
using System.Collections.Concurrent;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Newtonsoft.Json.Linq;
using PowerShellUniversal.Services;
using UniversalDashboard.Interfaces;
using UniversalDashboard.Models;

namespace PowerShellUniversal
{
    public class AppComponentService : IAppComponentService, IEndpointService
    {
        /// <summary>
        /// Pool whose session state holds this service; used by GetParameters and CreateComponent
        /// to run real component commands.
        /// </summary>
        private RunspacePool _runspacePool;
        /// <summary>
        /// Pool with default session state; used by DeserializeComponents and
        /// GenerateProxyFunction.
        /// </summary>
        private RunspacePool _proxyPool;
        /// <summary>
        /// Proxy function definitions as script text. They are added to each invocation rather than
        /// to a pool, so rebuilding the pools keeps them.
        /// </summary>
        private List<string> _proxyFunctions = new List<string>();
        public IEnumerable<string> ProxyFunctions => _proxyFunctions;
        private readonly IDashboardManager _dashboardManager;
        private IDatabase _database;
        private readonly IClient _client;

        public ConcurrentDictionary<string, AbstractEndpoint> Endpoints => throw new NotImplementedException();

        public ISessionManager SessionManager => throw new NotImplementedException();

        public IScheduledEndpointManager ScheduledEndpointManager { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        public AppComponentService(IDatabase database, IDashboardManager dashboardManager, IClient client)
        {
            _database = database;
            _dashboardManager = dashboardManager;
            _client = client;
            // Both pools are created and opened before the constructor returns, so every public
            // method can use them at once.
            InitializeRunspacePool();
        }

        /// <summary>
        /// Can be called again to rebuild: each existing pool is disposed before its replacement is
        /// created.
        /// </summary>
        internal void InitializeRunspacePool()
        {
            if (_runspacePool != null)
            {
                _runspacePool.Dispose();
            }

            var iss = InitialSessionState.CreateDefault2();

            // Every runspace in this pool gets a variable named by the EndpointService constant
            // that holds this instance, so commands run there can call back into it.
            iss.Variables.Add(new SessionStateVariableEntry(UniversalDashboard.Constants.EndpointService, this, string.Empty));

            _runspacePool = RunspaceFactory.CreateRunspacePool(iss);
            _runspacePool.Open();

            if (_proxyPool != null)
            {
                _proxyPool.Dispose();
            }

            // Created without the service variable; it only needs to resolve commands and run
            // proxied scripts.
            _proxyPool = RunspaceFactory.CreateRunspacePool();
            _proxyPool.Open();
        }

        /// <summary>
        /// PowerShell function invoked by each proxy: it records the command name and copies every
        /// bound parameter, turning switches into plain booleans. For example, New-Thing -Text 'a'
        /// -Hidden yields Type New-Thing with Parameters Text = 'a' and Hidden = true.
        /// </summary>
        private const string parameterCaptureFunction = @"

function Get-ParameterMetadata {
    param($Command, $BoundParameters)

    $Component = [PowerShellUniversal.DesignerComponent]::new()
    $Component.Type = $Command

    foreach($Parameter in $BoundParameters.Keys) {
        $Value = $BoundParameters[$Parameter]
        if ($Value -is [Switch]) {
            $Value = $Value.IsPresent
        }
        $Component.Parameters.Add($Parameter, $Value)
    }

    $Component
}
";

        /// <summary>
        /// Proxies go in first, then the capture function, then the page script, so the definitions
        /// exist before the page script calls them.
        /// </summary>
        public List<DesignerComponent> DeserializeComponents(long dashboardId, string sessionId, string pageId, string script)
        {
            using (var powerShell = PowerShell.Create())
            {
                powerShell.RunspacePool = _proxyPool;

                foreach (var proxyFunction in _proxyFunctions)
                {
                    powerShell.AddScript(proxyFunction);
                }

                powerShell.AddScript(parameterCaptureFunction);
                powerShell.AddScript(script);

                // Only objects that convert to DesignerComponent are returned. Nested calls passed
                // as parameter values stay inside their parent's Parameters as DesignerComponent
                // objects.
                var results =  powerShell.Invoke<DesignerComponent>().ToList();

                foreach(var result in results)
                {
                    // Runs the real command with the captured parameters, so the designer receives
                    // both the parameter set and the rendered component.
                    result.Props = CreateComponent(dashboardId, sessionId, pageId, result.Type, result.Parameters);
                }

                return results;
            }
        }

        /// <summary>
        /// An iterator, so Get-Command runs only when the result is enumerated, and again on every
        /// enumeration. If no command matches the name, First throws once enumeration starts.
        /// </summary>
        public IEnumerable<ComponentParameter> GetParameters(string name)
        {
            using (var powerShell = PowerShell.Create())
            {
                powerShell.RunspacePool = _runspacePool;
                powerShell.AddCommand("Get-Command").AddParameter("Name", name);
                var functionInfo = powerShell.Invoke<FunctionInfo>().First();

                foreach(var item in functionInfo.Parameters)
                {
                    // A declared PSTypeName is preferred over the .NET type name; this is how a
                    // parameter can report a type such as Endpoint, which AppSerializer checks
                    // for.
                    var type = item.Value.Attributes.OfType<PSTypeNameAttribute>().FirstOrDefault()?.PSTypeName;

                    // Parameters marked Browsable(false) are hidden from the designer; parameters
                    // without the attribute are kept.
                    if (item.Value.Attributes.OfType<System.ComponentModel.BrowsableAttribute>().FirstOrDefault()?.Browsable is false)
                    {
                        continue;
                    }

                    // ValidValues comes from a ValidateSet attribute and is null when there is
                    // none.
                    yield return new ComponentParameter
                    {
                        Name = item.Key,
                        Type = type ?? item.Value.ParameterType.Name,
                        ValidValues = item.Value.Attributes.OfType<ValidateSetAttribute>().FirstOrDefault()?.ValidValues
                    };
                }
            }
        }

        /// <summary>
        /// Runs the named command in the main pool and returns its first output, building any
        /// nested components first so that they are passed as finished objects.
        /// </summary>
        public object CreateComponent(long dashboardId, string sessionId, string pageId, string name, Dictionary<string, object> properties)
        {
            using (var powerShell = PowerShell.Create())
            {
                powerShell.RunspacePool = _runspacePool;
                // The IDs and client are set as globals in a pooled runspace, so they persist
                // there for later commands that use the same runspace.
                powerShell.AddCommand("Set-Variable")
                          .AddParameter("Name", "DashboardID")
                          .AddParameter("Value", dashboardId)
                          .AddParameter("Scope", "Global");
                // Each AddStatement ends a pipeline, so every Set-Variable runs on its own instead
                // of piping into the next command.
                powerShell.AddStatement();

                powerShell.AddCommand("Set-Variable")
                          .AddParameter("Name", "SessionID")
                          .AddParameter("Value", sessionId)
                          .AddParameter("Scope", "Global");
                powerShell.AddStatement();

                powerShell.AddCommand("Set-Variable")
                          .AddParameter("Name", "PageID")
                          .AddParameter("Value", pageId)
                          .AddParameter("Scope", "Global");
                powerShell.AddStatement();

                powerShell.AddCommand("Set-Variable")
                          .AddParameter("Name", "UniversalClient")
                          .AddParameter("Value", _client)
                          .AddParameter("Scope", "Global");
                powerShell.AddStatement();

                // Added after the setup statements, so the parameters added below bind to this
                // command.
                powerShell.AddCommand(name);
                

                // With null properties the command runs without parameters.
                if (properties != null)
                {
                    foreach (var property in properties)
                    {
                        var value = property.Value;


                        // A JSON object with a type is rebuilt as a component. Without a type, the
                        // JObject is passed through unchanged.
                        if (value is JObject componentJson)
                        {
                            var componentType = componentJson.Value<string>("type");

                            if (componentType != null)
                            {
                                var parameters = componentJson["parameters"]?.ToObject<Dictionary<string, object>>();
                                value = CreateComponent(dashboardId, sessionId, pageId, componentType, parameters);
                            }
                        }

                        // Components captured by DeserializeComponents arrive here as
                        // DesignerComponent and are built recursively, one level per nesting.
                        if (value is DesignerComponent nestedComponent)
                        {
                            value = CreateComponent(dashboardId, sessionId, pageId, nestedComponent.Type, nestedComponent.Parameters);
                        }

                        powerShell.AddParameter(property.Key, value);
                    }
                }

                // Returns null if the command writes nothing.
                return powerShell.Invoke().FirstOrDefault();
            }
        }

        /// <summary>
        /// Looks up the command in the given module and returns silently if it isn't found, so no
        /// proxy is added.
        /// </summary>
        public void GenerateProxyFunction(ExtensionCommand extensionCommand)
        {
            using (var powerShell = PowerShell.Create())
            {
                powerShell.RunspacePool = _proxyPool;
                powerShell.AddCommand("Get-Command")
                          .AddParameter("Name", extensionCommand.Name)
                          .AddParameter("Module", extensionCommand.Module);
                var command = powerShell.Invoke<CommandInfo>().FirstOrDefault();

                if (command == null)
                {
                    return;
                }

                var metadata = new CommandMetadata(command);
                // ProxyCommand.Create returns only the proxy body, which normally calls the
                // wrapped command with the text "& $wrappedCmd @PSBoundParameters". The Replace
                // below swaps that exact text for the capture call; if the text differs, the proxy
                // still calls the real command.
                var definition = ProxyCommand.Create(metadata);

                // Replace the function declaration so it has the name of the original function.
                definition = $"function {extensionCommand.Name} {{{definition}}}";

                // Replace invocation of command.
                definition = definition.Replace("& $wrappedCmd @PSBoundParameters", $"Get-ParameterMetadata -Command '{extensionCommand.Name}' -BoundParameters $PSBoundParameters");

                // Appended without checking for an earlier entry; every stored proxy is added to
                // each later DeserializeComponents call.
                _proxyFunctions.Add(definition);
            }
    }

    /// <summary>
    /// Builds catalog metadata from the first ComponentAttribute on the function's script block.
    /// First throws if the function has none.
    /// </summary>
    private DashboardComponent ToDashboardComponent(FunctionInfo fi)
        {
            var attribute = fi.ScriptBlock.Attributes.OfType<ComponentAttribute>().First();

            return new DashboardComponent
            {
                Name = fi.Name,
                Description = attribute.Description,
                Icon = attribute.Icon,
                DisplayName = attribute.DisplayName,
                Module = "Universal"
            };
        }

        public AbstractEndpoint Get(string name, string sessionId, string connectionId)
        {
            throw new NotImplementedException();
        }

        public void Unregister(string name, string sessionId, string connectionId)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<AbstractEndpoint> GetScheduledEndpoints()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Looks up the callback's dashboard, gets its proxy and sends it the endpoint's script
        /// text along with its variables.
        /// </summary>
        public void Register(AbstractEndpoint callback)
        {
            var endpoint = callback as UniversalDashboard.Models.Endpoint;

            var dashboard = _database.Dashboards.Get(callback.DashboardId);

            var proxy = _dashboardManager.GetDashboardProxy(dashboard.Id);

            // Variables are serialized with PSSerializer, which produces CLIXML text, so each
            // value travels as a string.
            proxy.RegisterEndpoint(new RegisterEndpoint()
            {
                EndpointId = callback.Name,
                PageId = callback.PageId,
                SessionId = callback.SessionId,
                Content =  endpoint.ScriptBlock.ToString(),
                Variables = callback.Variables.Select(v => new KeyValue()
                {
                    Key = v.Key,
                    Value = PSSerializer.Serialize(v.Value)
                }).ToList()
            });
        }
    }
}
