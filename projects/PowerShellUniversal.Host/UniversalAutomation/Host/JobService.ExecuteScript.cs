using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Threading.Tasks;
using host;
using PowerShellUniversal;
using UniversalDashboard.Services;

namespace UniversalAutomation.Host
{
    public partial class JobService
    {
        /// <summary>
        /// Runs the request's script (the environment's script path, or Module\Command) in the given
        /// runspace, or in one from the runspace factory, and waits for it to end or be cancelled.
        /// Host output streams to the protocol as the script runs; the pipeline output comes back in
        /// the response (unless the request discards it).
        /// </summary>
        public async Task<ExecuteScriptResponse> ExecuteScript(ExecuteScriptRequest request)
        {
            var response = new ExecuteScriptResponse();
            _jobCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (_canceled)
            {
                _jobCompletionSource.TrySetResult(true);
            }

            var captureVariable = request.DiscardPipeline ? null : PipelineOutputVariable;
            RunspaceReference runspaceReference = null;
            Runspace runspace = _runspace;
            PowerShell powerShell = null;
            PersistentRunspaceInvocationState invocationState = null;

            try
            {
                foreach (var parameter in request.Parameters)
                {
                    ValidateJobParameterName(parameter.Name ?? string.Empty);
                }

                if (runspace is null)
                {
                    _persistentRunspaceFactory ??= CreateRunspaceFactory(request, CreateRunspaceHost, request.Environment?.Environment, _universalClient, _logger);
                    runspaceReference = await WaitForRunspaceAsync();
                    if (runspaceReference is null)
                    {
                        return new ExecuteScriptResponse { Canceled = true, Success = true };
                    }
                    runspace = runspaceReference.Runspace;
                }

                if (_runEnvironmentStartupScripts)
                {
                    RunEnvironmentStartupScripts(runspace, request.Environment?.Environment);
                }

                invocationState = _persistentRunspaceState.Get(runspace.Id);
                powerShell = System.Management.Automation.PowerShell.Create();
                powerShell.Runspace = runspace;

                var parameters = PrepareRunspace(powerShell, request, invocationState);
                if (_canceled)
                {
                    return new ExecuteScriptResponse { Canceled = true, Success = true };
                }

                powerShell.AddScript(InvocationScript, true)
                    .AddParameter("PSUCommand", GetCommand(request))
                    .AddParameter("PSUModule", request.Module)
                    .AddParameter("PSUParameters", parameters)
                    .AddParameter("PSUCapture", captureVariable);

                powerShell.Streams.Error.DataAdded += Error_DataAdded;
                powerShell.InvocationStateChanged += PowerShell_InvocationStateChanged;

                var invocation = powerShell.BeginInvoke<PSObject>(null);
                await _jobCompletionSource.Task;

                if (_canceled)
                {
                    StopPipeline(powerShell);
                    return new ExecuteScriptResponse { Canceled = true, Success = true };
                }

                powerShell.EndInvoke(invocation);

                if (captureVariable != null)
                {
                    AddPipelineOutput(response, GetPipelineOutput(runspace, captureVariable), runspace, false);
                }

                response.Success = !_terminating;
                if (_terminating)
                {
                    response.Error = powerShell.Streams.Error.LastOrDefault()?.ToString();
                }
            }
            catch (Exception ex) when (_canceled || ex is UniversalHost.JobCancelledException || ex.InnerException is UniversalHost.JobCancelledException)
            {
                response.Canceled = true;
                response.Success = true;
            }
            catch (Exception ex)
            {
                var errorRecord = (ex as IContainsErrorRecord)?.ErrorRecord;
                var message = errorRecord?.ToString() ?? ex.Message;
                protocol.WriteErrorLine(message);
                protocol.WriteError(new JobError { Message = message, StackTrace = errorRecord?.ScriptStackTrace ?? ex.StackTrace });

                AddPipelineOutputAfterFailure(response, runspace, captureVariable ?? PipelineOutputVariable, null);
                if (captureVariable is null)
                {
                    response.ScriptOutput.Clear();
                }

                response.Success = false;
                response.Error = message;
            }
            finally
            {
                if (powerShell != null)
                {
                    powerShell.Streams.Error.DataAdded -= Error_DataAdded;
                    powerShell.InvocationStateChanged -= PowerShell_InvocationStateChanged;
                    powerShell.Dispose();
                }

                RestoreWorkingDirectory(runspace, invocationState);
                runspaceReference?.Dispose();
            }

            return response;
        }

        /// <summary>
        /// Runs in its own scope, so its helper variables do not stay in a reused runspace; the
        /// captured output goes to a global variable that is read back after the run.
        /// </summary>
        private const string InvocationScript = @"param($PSUCommand, $PSUModule, $PSUParameters, $PSUCapture)
if ($PSUModule) { Import-Module -Name $PSUModule -ErrorAction Stop }
$PSUCommandInfo = Get-Command -Name $PSUCommand -ErrorAction Stop
$PSUSplat = @{}
foreach ($PSUKey in $PSUParameters.Keys) {
    if ($PSUCommandInfo.Parameters -and $PSUCommandInfo.Parameters.ContainsKey($PSUKey)) { $PSUSplat[$PSUKey] = $PSUParameters[$PSUKey] }
}
if ($PSUCapture) {
    $PSUCaptured = [System.Collections.Generic.List[object]]::new()
    Set-Variable -Name $PSUCapture -Value $PSUCaptured -Scope Global
    & $PSUCommandInfo @PSUSplat | ForEach-Object { $PSUCaptured.Add($_); $_ } | Out-Default
} else {
    & $PSUCommandInfo @PSUSplat | Out-Default
}";

        private static string GetCommand(ExecuteScriptRequest request)
        {
            if (!string.IsNullOrWhiteSpace(request.Command))
            {
                return request.Command;
            }

            return request.Environment?.StartupScript
                ?? throw new ArgumentException("The job names neither a script nor a command.");
        }

        /// <summary>
        /// Sets the variables, the preference variables, the working directory and the parameters
        /// (also as variables, for scripts without a param block) in the runspace, and returns the
        /// parameters to pass.
        /// </summary>
        private Hashtable PrepareRunspace(PowerShell powerShell, ExecuteScriptRequest request, PersistentRunspaceInvocationState invocationState)
        {
            RefreshPersistentInvocationVariables(powerShell, request, invocationState);
            InvokeCommands(powerShell);

            var informationAction = request.InformationAction != default ? request.InformationAction : request.InfoAction;
            powerShell.SetVariable("ErrorActionPreference", request.ErrorAction);
            InvokeCommands(powerShell);
            powerShell.SetVariable("WarningPreference", request.WarningAction);
            InvokeCommands(powerShell);
            powerShell.SetVariable("VerbosePreference", request.Verbose ? ActionPreference.Continue : request.VerboseAction);
            InvokeCommands(powerShell);
            powerShell.SetVariable("DebugPreference", request.Debug ? ActionPreference.Continue : request.DebugAction);
            InvokeCommands(powerShell);
            powerShell.SetVariable("InformationPreference", informationAction);
            InvokeCommands(powerShell);
            powerShell.SetVariable("ProgressPreference", request.ProgressAction);
            InvokeCommands(powerShell);

            invocationState.BaselineWorkingDirectory ??= GetLocation(powerShell);
            if (!string.IsNullOrWhiteSpace(request.WorkingDirectory) && Directory.Exists(request.WorkingDirectory))
            {
                powerShell.AddCommand("Set-Location").AddParameter("LiteralPath", request.WorkingDirectory);
                InvokeCommands(powerShell);
            }

            var parameters = new Hashtable(StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in request.Parameters)
            {
                var value = GetParameterValue(parameter, request);
                parameters[parameter.Name] = value;
                powerShell.SetVariable(parameter.Name, value);
                InvokeCommands(powerShell);
                invocationState.ParameterNames.Add(parameter.Name);
            }

            return parameters;
        }

        /// <summary>
        /// Values that start with "&lt;" are CLIXML; vault parameters name a secret read through the
        /// client; switches and booleans come as "True"/"False"; file parameters come as the path
        /// of the file the server wrote.
        /// </summary>
        private object GetParameterValue(JobParameterRequest parameter, ExecuteScriptRequest request)
        {
            if (!string.IsNullOrWhiteSpace(parameter.Vault))
            {
                var secret = _universalClient.GetSecret(new SecretRequest { Name = parameter.Value, Roles = request.Roles, Environment = request.Environment?.Environment?.Name }).ToResult();
                if (secret is null)
                {
                    throw new InvalidOperationException($"Secret '{parameter.Value}' for parameter '{parameter.Name}' was not found.");
                }

                if (!string.IsNullOrEmpty(secret.UserName) || (parameter.Type?.Contains("PSCredential", StringComparison.OrdinalIgnoreCase) ?? false))
                {
                    return new PSCredential(secret.UserName, (secret.Password ?? string.Empty).ToSecureString());
                }

                return secret.Secret;
            }

            if (string.Equals(parameter.Type, "File", StringComparison.OrdinalIgnoreCase))
            {
                return parameter.FilePath ?? Path.Combine(Path.GetTempPath(), $"psufile.{parameter.Value}.bin");
            }

            object value = parameter.Value;
            if (parameter.Value?.StartsWith("<") ?? false)
            {
                try
                {
                    value = PSSerializer.Deserialize(parameter.Value);
                }
                catch
                {
                    value = parameter.Value;
                }
            }

            var type = parameter.Type ?? string.Empty;
            if ((type.Contains("Switch", StringComparison.OrdinalIgnoreCase) || type.Contains("Bool", StringComparison.OrdinalIgnoreCase)) && value is string text && bool.TryParse(text, out var flag))
            {
                return flag;
            }

            return value;
        }

        private async Task<RunspaceReference> WaitForRunspaceAsync()
        {
            CancellationTokenSource cancellation;
            lock (_runspaceWaitCancellationSync)
            {
                cancellation = new CancellationTokenSource();
                _runspaceWaitCancellationTokenSource = cancellation;
                if (Volatile.Read(ref _cancellationRequested) == 1)
                {
                    cancellation.Cancel();
                }
            }

            try
            {
                return await _persistentRunspaceFactory.GetRunspaceAsync(cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            finally
            {
                lock (_runspaceWaitCancellationSync)
                {
                    _runspaceWaitCancellationTokenSource = null;
                }
                cancellation.Dispose();
            }
        }

        private void StopPipeline(PowerShell powerShell)
        {
            try
            {
                if (!powerShell.BeginStop(null, null).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(10)))
                {
                    _logger.LogWarning("The job's pipeline did not stop within 10 seconds.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Failed to stop the job's pipeline. {ex.Message}");
            }
        }

        private static string GetLocation(PowerShell powerShell)
        {
            powerShell.AddCommand("Get-Location");
            try
            {
                return powerShell.Invoke().FirstOrDefault()?.ToString();
            }
            finally
            {
                powerShell.Commands.Clear();
            }
        }

        /// <summary>
        /// A reused runspace starts each job in the folder it started the first job in.
        /// </summary>
        private void RestoreWorkingDirectory(Runspace runspace, PersistentRunspaceInvocationState invocationState)
        {
            if (runspace is null || invocationState?.BaselineWorkingDirectory is null || _canceled || runspace.RunspaceAvailability != RunspaceAvailability.Available)
            {
                return;
            }

            try
            {
                using var powerShell = System.Management.Automation.PowerShell.Create();
                powerShell.Runspace = runspace;
                powerShell.AddCommand("Set-Location").AddParameter("LiteralPath", invocationState.BaselineWorkingDirectory);
                powerShell.Invoke();
            }
            catch (Exception ex)
            {
                _logger.LogDebug($"Failed to restore the working directory. {ex.Message}");
            }
        }

        private static void InvokeCommands(PowerShell powerShell)
        {
            if (powerShell.Commands.Commands.Count == 0)
            {
                return;
            }

            try
            {
                powerShell.Invoke();
            }
            finally
            {
                powerShell.Commands.Clear();
            }
        }
    }
}
