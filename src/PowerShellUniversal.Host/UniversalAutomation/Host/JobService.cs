/*
 * Runs parts of a PowerShell job inside a runspace and relays what the script produces to an
 * IProtocol. It prepares runspace factories with job session variables and refreshes
 * per-invocation variables in persistent runspaces. It also runs environment startup scripts and
 * turns captured pipeline output into serialized JobOutputResponse entries. Stream handlers
 * forward progress and errors to the protocol and record _hadErrors and _terminating. Completion
 * and cancellation meet at _jobCompletionSource: either a finished invocation state or CancelJob
 * sets it, and CancelJob also sets _canceled, which stops output capture after a failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using host;
using PowerShellUniversal;
using PowerShellUniversal.Services;
using UniversalDashboard.Services;

namespace UniversalAutomation.Host
{
    public partial class JobService : IDisposable
    {
        private readonly IProtocol protocol;
        private readonly IClient _universalClient;
        private readonly PSULogger _logger;
        private readonly Runspace _runspace;
        private readonly bool _runEnvironmentStartupScripts;
        const string PipelineOutputVariable = "PSUOutput";
        /// <summary>
        /// PowerShell_InvocationStateChanged and CancelJob both signal this with TrySetResult, so
        /// whichever comes first wins and the other has no effect.
        /// </summary>
        private TaskCompletionSource<bool> _jobCompletionSource;
        private UDRunspaceFactory _persistentRunspaceFactory;
        private readonly PersistentRunspaceState _persistentRunspaceState;
        private readonly bool _ownsPersistentRunspaceFactory;
        /// <summary>
        /// An int so that CancelJob can set it with Interlocked.Exchange; the value 1 means
        /// cancellation was requested.
        /// </summary>
        private int _cancellationRequested;
        private bool _canceled;
        private bool _hadErrors;
        /// <summary>
        /// Error_DataAdded sets this from the category of the most recent error only.
        /// </summary>
        private bool _terminating;
        /// <summary>
        /// Guards _runspaceWaitCancellationTokenSource, so CancelJob cancels it under the same lock
        /// as any other code that takes this lock.
        /// </summary>
        private readonly object _runspaceWaitCancellationSync = new();
        private CancellationTokenSource _runspaceWaitCancellationTokenSource;

        public JobService(IProtocol protocol, IClient universalClient, PSULogger logger, Runspace runspace = null, UDRunspaceFactory persistentRunspaceFactory = null, PersistentRunspaceState persistentRunspaceState = null, bool runEnvironmentStartupScripts = false)
        {
            this.protocol = protocol;
            this._universalClient = universalClient;
            this._logger = logger;
            _runspace = runspace;
            _runEnvironmentStartupScripts = runEnvironmentStartupScripts;
            _persistentRunspaceFactory = persistentRunspaceFactory;
            // When no state store is shared, a fresh one is created, and variable tracking then
            // lasts only as long as this service.
            _persistentRunspaceState = persistentRunspaceState ?? new PersistentRunspaceState();
            // Ownership is decided here. When no factory is passed in, Dispose disposes whatever
            // factory the field holds at that time; a factory that was passed in is left to its
            // owner.
            _ownsPersistentRunspaceFactory = persistentRunspaceFactory is null;
        }

        private static void RefreshPersistentInvocationVariables(PowerShell powerShell, ExecuteScriptRequest request, PersistentRunspaceInvocationState invocationState)
        {
            // Brings a reused runspace's variables up to date for a new request. Variables bound
            // as parameters last time are removed first, then variables set last time but absent
            // now are removed, comparing names case-insensitively, and finally the current set is
            // written. For example, if the last run set A and B and this request has b and C: A is
            // removed, b overwrites B, C is added, and the tracked names become b and C.
            // request.Variables must not be null, because Concat throws on null.
            foreach (var parameterName in invocationState.ParameterNames)
            {
                RemoveVariable(powerShell, parameterName);
            }
            invocationState.ParameterNames.Clear();

            // Environment variables come first, then request variables with the same name override
            // them, because later SetVariable calls win. Vault-backed and unnamed entries are
            // skipped. With no environment only the request variables are used.
            var variables = (request.Environment?.Variables ?? Enumerable.Empty<Variable>())
                .Concat(request.Variables)
                .Where(variable => string.IsNullOrWhiteSpace(variable.Vault) && !string.IsNullOrWhiteSpace(variable.Name))
                .ToArray()
                ?? Array.Empty<Variable>();
            var variableNames = new HashSet<string>(variables.Select(variable => variable.Name), StringComparer.OrdinalIgnoreCase);

            foreach (var variableName in invocationState.InvocationVariableNames.Except(variableNames))
            {
                RemoveVariable(powerShell, variableName);
            }

            foreach (var variable in variables)
            {
                var variableValue = variable.Value as object;
                // A value starting with "<" is treated as CLIXML and deserialized. If
                // deserializing fails, the raw string is kept, so plain text that happens to start
                // with "<" still arrives.
                if (variable.Value?.StartsWith("<") ?? false)
                {
                    try
                    {
                        variableValue = PSSerializer.Deserialize(variable.Value);
                    }
                    catch
                    {
                        variableValue = variable.Value;
                    }
                }

                powerShell.SetVariable(variable.Name, variableValue);
            }

            // The stored names replace the old set, so the next refresh knows which variables to
            // remove.
            invocationState.InvocationVariableNames.Clear();
            invocationState.InvocationVariableNames.UnionWith(variableNames);
        }

        private static void RemoveVariable(PowerShell powerShell, string name)
        {
            // Force also removes read-only variables, and SilentlyContinue stops a missing name
            // from writing an error.
            powerShell.AddCommand("Remove-Variable").AddParameter("Name", name).AddParameter("Force").AddParameter("ErrorAction", ActionPreference.SilentlyContinue);
            powerShell.Invoke();
            // Clearing the commands lets the same PowerShell object run the next call. Without it,
            // the next AddCommand would be chained onto this one as a pipeline.
            powerShell.Commands.Clear();
        }

        internal static UDRunspaceFactory CreateRunspaceFactory(ExecuteScriptRequest request, Func<System.Management.Automation.Host.PSHost> hostFactory, ExecutionEnvironment executionEnvironment, IClient universalClient, PSULogger logger)
        {
            // Runspaces from this factory start from the environment's session state plus job
            // variables: the job source, parent job id, roles, the instance port and the security
            // context.
            var initialSessionState = EnvironmentConfigService.CreateSessionState(request.Environment, logger);

            initialSessionState.Variables.Add(new SessionStateVariableEntry(UniversalDashboard.Constants.JobSourceVariable, JobSource.Job, string.Empty));
            initialSessionState.Variables.Add(new SessionStateVariableEntry("parentJobId", request.ParentId, string.Empty));
            initialSessionState.Variables.Add(new SessionStateVariableEntry("Roles", request.Roles, string.Empty));
            initialSessionState.Variables.Add(new SessionStateVariableEntry("PSUIntegratedPort", universalClient.InstancePort, string.Empty));
            // SecurityContext holds the context object when one is present, otherwise its id
            // string. PSUSecurityContextId prefers the id and falls back to the object's Id as
            // text; it is null when both are missing.
            initialSessionState.Variables.Add(new SessionStateVariableEntry("SecurityContext", request.SecurityContext as object ?? request.SecurityContextId, string.Empty));
            initialSessionState.Variables.Add(new SessionStateVariableEntry("PSUSecurityContextId", request.SecurityContextId ?? request.SecurityContext?.Id.ToString(), string.Empty));
            initialSessionState.Variables.Add(new SessionStateVariableEntry("PSUTraceFeature", "Automation", string.Empty));
            return new UDRunspaceFactory("Job", initialSessionState, universalClient, hostFactory, executionEnvironment);
        }

        private static void ValidateJobParameterName(string parameterName)
        {
            // Accepts names such as "_x1" or "Name2" and rejects "2a", "a-b" and the empty string.
            // char.IsLetterOrDigit also admits non-ASCII letters and digits. A null name throws
            // NullReferenceException at the Length check.
            if (parameterName.Length == 0 || char.IsDigit(parameterName[0]))
            {
                throw new ArgumentException("Job parameter names must contain only letters, digits, and underscores and cannot start with a digit.");
            }

            foreach (var ch in parameterName)
            {
                if (!char.IsLetterOrDigit(ch) && ch != '_')
                {
                    throw new ArgumentException("Job parameter names must contain only letters, digits, and underscores and cannot start with a digit.");
                }
            }
        }

        private void AddPipelineOutputAfterFailure(ExecuteScriptResponse response, Runspace runspace, string captureVariable, PSDataCollection<PSObject> formattedOutput)
        {
            // Nothing is captured when there is no runspace or after cancellation. Output that is
            // already formatted is used as given; otherwise the capture variable's value is read
            // from the runspace.
            if (runspace is null || _canceled)
            {
                return;
            }

            try
            {
                var output = formattedOutput ?? GetPipelineOutput(runspace, captureVariable);
                AddPipelineOutput(response, output, runspace, formattedOutput is not null);
            }
            catch (Exception error)
            {
                // Any failure while capturing is only logged as a warning, so it does not replace
                // the job's own failure.
                _logger.LogWarning($"Failed to capture pipeline output for failed job. {error.Message}");
            }
        }

        private void AddPipelineOutput(ExecuteScriptResponse response, object output, Runspace runspace, bool formatted)
        {
            if (output is null)
            {
                return;
            }

            // ToArray runs the lazy normalizer once, so Out-String formatting is not repeated for
            // both the writes and the serialization below.
            var normalizedOutput = NormalizeOutput(output, runspace).ToArray();

            if (formatted)
            {
                // Formatted items are also written to the host as lines, and they are still added
                // to ScriptOutput.
                foreach (var item in normalizedOutput)
                {
                    if (item is not null)
                    {
                        protocol.WriteLine(item.ToString() ?? string.Empty);
                    }
                }
            }

            response.ScriptOutput.AddRange(normalizedOutput.Select(m =>
            {
                // Each item becomes one CLIXML string in its own JobOutputResponse.
                var contents = PSSerializer.Serialize(m);
                return new JobOutputResponse() { Data = contents };
            }));
        }

        private static object GetPipelineOutput(Runspace runspace, string variableName)
        {
            using var powerShell = System.Management.Automation.PowerShell.Create();
            powerShell.Runspace = runspace;
            // The command is module-qualified, so a function or alias named Get-Variable in the
            // job runspace is not used. ValueOnly returns the value itself, and a missing variable
            // gives no output, which results in null.
            powerShell.AddCommand("Microsoft.PowerShell.Utility\\Get-Variable")
                .AddParameter("Name", variableName)
                .AddParameter("ValueOnly")
                .AddParameter("ErrorAction", ActionPreference.SilentlyContinue);

            return powerShell.Invoke().FirstOrDefault();
        }

        // Some legacy PowerShell commands emit a single enumerable object with no PowerShell type information.
        // Exchange cmdlets can emit an object whose BaseObject is IEnumerable, so preserve legacy
        // enumerable behavior while also respecting objects that PowerShell marks with TypeNames.
        private static IEnumerable<object> NormalizeOutput(object item, Runspace runspace)
        {
            if (item is null)
            {
                yield break;
            }

            // The order of the checks matters. Items that need formatting are handled first.
            // Strings are tested before IEnumerable so they are not split into characters.
            // Dictionaries are tested before IEnumerable so each stays one Hashtable instead of
            // many DictionaryEntry items. For example, an array holding 1, "ab" and a hashtable
            // yields 1, "ab" and a Hashtable copy, and nested arrays are flattened.
            if (RequiresFormattedPipelineOutput(item))
            {
                yield return FormatPipelineOutput(item, runspace);
                yield break;
            }

            // A PSObject that wraps a collection is unwrapped and its base object is normalized,
            // which drops members that were added to the wrapper.
            if (item is PSObject psObject && psObject.BaseObject is IEnumerable)
            {
                foreach (var normalized in NormalizeOutput(psObject.BaseObject, runspace))
                {
                    yield return normalized;
                }
                yield break;
            }

            if (item is string)
            {
                yield return item;
                yield break;
            }

            if (item is IDictionary dictionary)
            {
                yield return CopyDictionary(dictionary);
                yield break;
            }

            if (item is IEnumerable enumerable)
            {
                foreach (var child in enumerable)
                {
                    foreach (var normalized in NormalizeOutput(child, runspace))
                    {
                        yield return normalized;
                    }
                }

                yield break;
            }

            yield return item;
        }

        private static bool RequiresFormattedPipelineOutput(object item)
        {
            // Non-PSObject items are wrapped so that both checks can run. The result is true when
            // any PowerShell type name, or else the base object's .NET type name, contains the
            // checked namespace prefix, compared case-insensitively.
            var psObject = item as PSObject ?? PSObject.AsPSObject(item);
            if (psObject.TypeNames.Any(typeName => typeName.AsSpan().Contains("Microsoft.Exchange.".AsSpan(), StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            return psObject.BaseObject?.GetType().FullName?.AsSpan().Contains("Microsoft.Exchange.".AsSpan(), StringComparison.OrdinalIgnoreCase) == true;
        }

        private static string FormatPipelineOutput(object item, Runspace runspace)
        {
            using var powerShell = System.Management.Automation.PowerShell.Create();
            powerShell.Runspace = runspace;
            // Out-String runs in the job runspace, so that runspace's formatting data applies.
            powerShell.AddCommand("Out-String")
                .AddParameter("InputObject", item);

            var formatted = powerShell.Invoke<string>();
            // Formatting errors throw with the first error record in the message;
            // AddPipelineOutputAfterFailure catches this and logs it.
            if (powerShell.HadErrors)
            {
                throw new InvalidOperationException($"Failed to format Exchange pipeline output: {powerShell.Streams.Error.FirstOrDefault()}");
            }

            // The chunks are joined, and the trailing newlines that Out-String appends are
            // trimmed.
            return string.Concat(formatted).TrimEnd();
        }

        private static Hashtable CopyDictionary(IDictionary dictionary)
        {
            // Hashtable uses default key equality, so a case-insensitive source dictionary loses
            // that behaviour for string keys in the copy.
            var hashtable = new Hashtable();
            foreach (DictionaryEntry entry in dictionary)
            {
                hashtable[entry.Key] = entry.Value;
            }

            return hashtable;
        }

        private void PowerShell_InvocationStateChanged(object sender, PSInvocationStateChangedEventArgs e)
        {
            // Completed, Failed, Stopped, Stopping and Disconnected all end the wait. TrySetResult
            // keeps a repeated signal from throwing.
            if (e.InvocationStateInfo.State != PSInvocationState.Running && e.InvocationStateInfo.State != PSInvocationState.NotStarted)
            {
                _jobCompletionSource?.TrySetResult(true);
            }
        }

        public void CancelJob()
        {
            _logger.LogDebug("Cancel job requested.");
            // Interlocked writes the flag with a full memory barrier. _canceled is also set, for
            // AddPipelineOutputAfterFailure to read.
            Interlocked.Exchange(ref _cancellationRequested, 1);
            _canceled = true;

            // The lock serializes this cancel with any code that replaces the token source under
            // the same lock.
            lock (_runspaceWaitCancellationSync)
            {
                _runspaceWaitCancellationTokenSource?.Cancel();
            }

            // Completing the source releases anything waiting on the job, even if the invocation
            // never reports a final state.
            _jobCompletionSource?.TrySetResult(true);
        }

        public void ResetRunspacePool()
        {
            // Does nothing when no factory is set.
            _persistentRunspaceFactory?.ResetPool();
        }

        private void RunEnvironmentStartupScripts(Runspace activeRunspace, ExecutionEnvironment environment)
        {
            if (environment is null)
            {
                return;
            }

            // A null StartupScript list counts as empty. The process-level script runs first, then
            // each listed script runs in order.
            var startupScripts = environment.StartupScript ?? new List<string>();
            if (!string.IsNullOrWhiteSpace(environment.ProcessStartupScript))
            {
                RunEnvironmentStartupScript(activeRunspace, environment.ProcessStartupScript);
            }
            foreach (var startupScript in startupScripts)
            {
                RunEnvironmentStartupScript(activeRunspace, startupScript);
            }
        }

        private void RunEnvironmentStartupScript(Runspace activeRunspace, string scriptPath)
        {
            using var powerShell = System.Management.Automation.PowerShell.Create();
            powerShell.Runspace = activeRunspace;
            // Doubling single quotes keeps the path literal inside the quoted string, so it's.ps1
            // becomes 'it''s.ps1'. Dot-sourcing leaves the script's functions and variables in the
            // runspace for the job.
            var escapedScriptPath = scriptPath.Replace("'", "''");
            powerShell.AddScript($". '{escapedScriptPath}'");
            powerShell.Invoke();

            // Script errors are not thrown. They are collected with their script stack traces and
            // sent as one error log entry with User scope.
            if (!powerShell.HadErrors)
            {
                return;
            }

            var errorMessage = new StringBuilder();
            foreach (var error in powerShell.Streams.Error)
            {
                errorMessage.AppendLine(error.ToString());
                errorMessage.AppendLine(error.ScriptStackTrace);
            }

            _universalClient.Log(new AgentLogMessage { Level = AgentLogLevel.Error, Message = errorMessage.ToString(), Scope = "User", Feature = "Automation" });
        }

        private System.Management.Automation.Host.PSHost CreateHost()
        {
            // Each call returns a new AutomationHost over the same protocol and client, and
            // CreateRunspaceHost builds the same kind.
            return new AutomationHost(protocol, _universalClient);
        }

        private System.Management.Automation.Host.PSHost CreateRunspaceHost()
        {
            return new AutomationHost(protocol, _universalClient);
        }
        #region Event Handlers
        void Progress_DataAdded(object sender, DataAddedEventArgs args)
        {
            // Reads the added record from the sender by index, so the handler must be attached to
            // a PSDataCollection<ProgressRecord>. Source id 0 is sent for every record.
            var progressRecord = ((PSDataCollection<ProgressRecord>)sender)[args.Index];
            protocol.WriteProgress(0, progressRecord);
        }

        void Error_DataAdded(object sender, DataAddedEventArgs args)
        {
            var record = ((PSDataCollection<ErrorRecord>)sender)[args.Index];
            // Each error is sent twice: once as a text line and once as a structured JobError with
            // its script stack trace.
            protocol.WriteErrorLine(record.ToString());

            var jobError = new PowerShellUniversal.JobError { Message = record.ToString(), StackTrace = record.ScriptStackTrace };
            protocol.WriteError(jobError);

            _hadErrors = true;
            // This is overwritten on every error, so it reflects only the latest one. For example,
            // OperationStopped followed by an ordinary error leaves it false.
            _terminating = record.CategoryInfo.Category == ErrorCategory.OperationStopped || record.CategoryInfo.Category == ErrorCategory.SyntaxError;
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);

            // The factory is disposed only when this service owns it. Clearing the fields makes a
            // second Dispose call leave the factory alone.
            if (_ownsPersistentRunspaceFactory)
            {
                _persistentRunspaceFactory?.Dispose();
            }
            _persistentRunspaceFactory = null;
            _jobCompletionSource = null;
        }
        #endregion
    }
}
