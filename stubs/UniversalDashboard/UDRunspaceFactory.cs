using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PowerShellUniversal;

namespace UniversalDashboard.Services
{
    /// <summary>
    /// A pool of runspaces built from one initial session state. Runspaces are opened on demand up
    /// to the environment's MaxRunspaces, lent out as RunspaceReferences and reused once returned.
    /// Each new runspace runs the environment's process startup script (once per factory) and its
    /// startup scripts.
    /// </summary>
    public class UDRunspaceFactory : IUDRunspaceFactory
    {
        private readonly string _name;
        private readonly IClient _universalClient;
        private readonly Func<PSHost> _hostFactory;
        private readonly ExecutionEnvironment _environment;
        private readonly ConcurrentBag<Runspace> _available = new();
        private readonly ConcurrentDictionary<Guid, (Runspace Runspace, int Generation)> _all = new();
        private readonly object _sync = new();
        private InitialSessionState _initialSessionState;
        private SemaphoreSlim _slots;
        private int _maxRunspaces;
        private int _generation;
        private bool _processStartupScriptRan;
        private string _moduleContent;
        private bool _disposed;

        public UDRunspaceFactory(string name, InitialSessionState initialSessionState, IClient universalClient, Func<PSHost> hostFactory, ExecutionEnvironment environment)
        {
            _name = name;
            _initialSessionState = initialSessionState;
            _universalClient = universalClient;
            _hostFactory = hostFactory;
            _environment = environment;
            _maxRunspaces = environment?.MaxRunspaces > 0 ? environment.MaxRunspaces : 25;
            _slots = new SemaphoreSlim(_maxRunspaces, _maxRunspaces);
        }

        /// <summary>
        /// An app's pool: its runspaces run under the app's host, and an app module held in the
        /// database (moduleContent) is loaded into each.
        /// </summary>
        public UDRunspaceFactory(string name, InitialSessionState initialSessionState, IClient universalClient, HostState hostState, ExecutionEnvironment environment, string moduleContent)
            : this(name, initialSessionState, universalClient, () => new UniversalDashboard.Execution.UDHost(hostState), environment)
        {
            _moduleContent = moduleContent;
            UniversalDashboard.Commands.AppCommands.AddTo(initialSessionState);
        }

        /// <summary>
        /// A pool whose runspaces use the default host (the API process).
        /// </summary>
        public UDRunspaceFactory(InitialSessionState initialSessionState, IClient universalClient, ExecutionEnvironment environment)
            : this("Api", initialSessionState, universalClient, null, environment)
        {
        }

        public bool IsExhausted => _slots.CurrentCount == 0;

        public RunspaceReference GetRunspace()
        {
            return GetRunspaceAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        public Task<RunspaceReference> GetRunspaceAsync()
        {
            return GetRunspaceAsync(CancellationToken.None);
        }

        /// <summary>
        /// Waits for a free slot when all runspaces are lent out; the wait ends early when the
        /// token is cancelled.
        /// </summary>
        public async Task<RunspaceReference> GetRunspaceAsync(CancellationToken cancellationToken)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var slots = _slots;
            await slots.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                while (_available.TryTake(out var pooled))
                {
                    if (pooled.RunspaceStateInfo.State == RunspaceState.Opened && pooled.RunspaceAvailability == RunspaceAvailability.Available)
                    {
                        return new RunspaceReference(pooled, this);
                    }

                    Remove(pooled);
                }

                return new RunspaceReference(CreateRunspace(), this);
            }
            catch
            {
                slots.Release();
                throw;
            }
        }

        public void ReturnRunspace(RunspaceReference runspace)
        {
            if (runspace?.Runspace == null || !_all.TryGetValue(runspace.Runspace.InstanceId, out var entry))
            {
                return;
            }

            if (_disposed || entry.Generation != _generation || _environment?.RunspaceRecycling == true || runspace.Runspace.RunspaceStateInfo.State != RunspaceState.Opened)
            {
                Remove(runspace.Runspace);
            }
            else
            {
                _available.Add(runspace.Runspace);
            }

            _slots.Release();
        }

        /// <summary>
        /// Closes the idle runspaces; the ones lent out are closed when they come back.
        /// </summary>
        public void ResetPool()
        {
            Interlocked.Increment(ref _generation);
            while (_available.TryTake(out var idle))
            {
                Remove(idle);
            }
        }

        public void UpdateSessionState(InitialSessionState initialSessionState)
        {
            _initialSessionState = initialSessionState;
            ResetPool();
        }

        /// <summary>
        /// Copies the functions and variables defined in a runspace into a new initial session
        /// state, so that runspaces made from it start where that runspace stands.
        /// </summary>
        public static InitialSessionState GenerateInitialSessionState(Runspace runspace, InitialSessionState baseSessionState)
        {
            var initialSessionState = baseSessionState.Clone();
            using var powerShell = PowerShell.Create();
            powerShell.Runspace = runspace;

            powerShell.AddCommand("Get-ChildItem").AddParameter("Path", "Function:");
            foreach (var function in powerShell.Invoke<FunctionInfo>())
            {
                if (initialSessionState.Commands[function.Name].Count == 0)
                {
                    initialSessionState.Commands.Add(new SessionStateFunctionEntry(function.Name, function.Definition));
                }
            }

            powerShell.Commands.Clear();
            powerShell.AddCommand("Get-Variable").AddParameter("Scope", "Global");
            foreach (var variable in powerShell.Invoke<PSVariable>())
            {
                if ((variable.Options & (ScopedItemOptions.Constant | ScopedItemOptions.ReadOnly | ScopedItemOptions.AllScope)) != 0 || initialSessionState.Variables[variable.Name].Count > 0)
                {
                    continue;
                }
                initialSessionState.Variables.Add(new SessionStateVariableEntry(variable.Name, variable.Value, variable.Description ?? string.Empty));
            }

            return initialSessionState;
        }

        private Runspace CreateRunspace()
        {
            var host = _hostFactory?.Invoke();
            var runspace = host == null
                ? RunspaceFactory.CreateRunspace(_initialSessionState)
                : RunspaceFactory.CreateRunspace(host, _initialSessionState);
            runspace.Name = _name;
            runspace.Open();
            _all[runspace.InstanceId] = (runspace, _generation);

            // The Universal module imported into every host runspace has a New-UDPage of its own; the app
            // cmdlets are imported after it so that an app script gets this framework's.
            using (var appCommands = PowerShell.Create())
            {
                appCommands.Runspace = runspace;
                appCommands.AddCommand("Import-Module").AddParameter("Assembly", typeof(UniversalDashboard.Commands.AppCommands).Assembly).Invoke();
            }

            if (!string.IsNullOrWhiteSpace(_moduleContent))
            {
                using var powerShell = PowerShell.Create();
                powerShell.Runspace = runspace;
                powerShell.AddCommand("New-Module").AddParameter("ScriptBlock", ScriptBlock.Create(_moduleContent)).AddCommand("Import-Module").AddParameter("Global");
                powerShell.Invoke();
            }

            RunStartupScripts(runspace);
            return runspace;
        }

        private void RunStartupScripts(Runspace runspace)
        {
            if (_environment == null)
            {
                return;
            }

            lock (_sync)
            {
                if (!_processStartupScriptRan && !string.IsNullOrWhiteSpace(_environment.ProcessStartupScript))
                {
                    _processStartupScriptRan = true;
                    RunStartupScript(runspace, _environment.ProcessStartupScript);
                }
            }

            foreach (var startupScript in _environment.StartupScript ?? new List<string>())
            {
                if (!string.IsNullOrWhiteSpace(startupScript))
                {
                    RunStartupScript(runspace, startupScript);
                }
            }
        }

        /// <summary>
        /// Dot-sourced, so what the script defines stays in the runspace; its errors are logged to
        /// the server and do not fail the runspace.
        /// </summary>
        private void RunStartupScript(Runspace runspace, string scriptPath)
        {
            using var powerShell = PowerShell.Create();
            powerShell.Runspace = runspace;
            powerShell.AddScript($". '{scriptPath.Replace("'", "''")}'");

            var errors = new StringBuilder();
            try
            {
                powerShell.Invoke();
                foreach (var error in powerShell.Streams.Error)
                {
                    errors.AppendLine(error.ToString());
                    errors.AppendLine(error.ScriptStackTrace);
                }
            }
            catch (Exception ex)
            {
                errors.AppendLine(ex.Message);
            }

            if (errors.Length > 0)
            {
                _universalClient?.Log(new AgentLogMessage { Level = AgentLogLevel.Error, Message = errors.ToString(), Scope = "User", Feature = "Automation" });
            }
        }

        private void Remove(Runspace runspace)
        {
            _all.TryRemove(runspace.InstanceId, out _);
            Close(runspace);
        }

        private static void Close(Runspace runspace)
        {
            try
            {
                runspace.Dispose();
            }
            catch
            {
                // A runspace that fails to close is dropped all the same.
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            foreach (var entry in _all.Values.ToArray())
            {
                Remove(entry.Runspace);
            }
            GC.SuppressFinalize(this);
        }
    }
}
