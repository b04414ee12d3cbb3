/*
 * Runs a job script in a PowerShell runspace: either a local pwsh or powershell.exe process
 * reached through PSHostClientInfo, or a WSMan session to another computer. ExecuteScript picks a
 * credential from the job or the environment and checks it against run-as and role rules, then
 * fetches it from the secret vault. RunScript opens the runspace and waits on a reset event until
 * the state handler signals that the runspace is opened, broken or closed, or until the handshake
 * timeout passes. It then configures the runspace and hands it to a JobService. The event and the
 * JobService are kept in instance fields, and CancelJobAsync cancels through the JobService stored
 * last.
 */
using PowerShellUniversal.Services;
using System;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using UniversalAutomation;
using UniversalAutomation.Common;
using UniversalAutomation.Host;
using UniversalDashboard;
using UniversalDashboard.Services;

namespace PowerShellUniversal.Automation
{
    /// <summary>
    /// Default execution service that uses PowerShell remoting. This class supports remote agents and PowerShell core.
    /// </summary>
    public class RemotingExecutionService : IExecutionService, IDisposable
    {
        private readonly IDatabase _database;
        private readonly IConfigurationService _configurationService;
        private readonly IClient _universalClient;
        private readonly ILogger<RemotingExecutionService> _logger;
        private readonly ISecretManagerService _secretManagerService;
        private readonly INodeNameService _nodeNameService;
        /// <summary>
        /// Created at the start of each RunScript call, set by HandleRunspaceStateChanged, and
        /// disposed and cleared in that call's finally block.
        /// </summary>
        private ManualResetEvent _openAsync;
        /// <summary>
        /// Holds the JobService of the most recent run so CancelJobAsync can reach it; before the
        /// first run it is null and cancelling does nothing.
        /// </summary>
        private UniversalAutomation.Host.JobService _jobService;

        public ExecutionServiceType ExecutionServiceType => ExecutionServiceType.Remoting;

        public RemotingExecutionService(IDatabase database, IConfigurationService configurationService, IClient universalClient, ILogger<RemotingExecutionService> logger, ISecretManagerService secretManagerService, INodeNameService nodeNameService)
        {
            _database = database;
            _configurationService = configurationService;
            _universalClient = universalClient;
            _logger = logger;
            _secretManagerService = secretManagerService;
            _nodeNameService = nodeNameService;
        }

        /// <summary>
        /// Holds nothing to release, because each run's runspace and wait handle are disposed
        /// inside RunScript.
        /// </summary>
        public void Dispose()
        {
        }

        public Task CancelJobAsync()
        {
            _jobService?.CancelJob();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Looks up the job's credential by name. The run-as and role checks apply only to that
        /// credential, and the environment's credential is used only when the job's credential is
        /// not found.
        /// </summary>
        public async Task<ExecuteScriptResponse> ExecuteScript(Job job, ExecutionEnvironment environment,
            ExecuteScriptRequest request, IJobAgent executionCallback)
        {
            var creds = await _database.GetTable<Variable>().FirstOrDefaultAsync(m => m.Name == job.Credential);

            if (creds?.DisableRunAsSupport == true)
            {
                throw new Exception($"The credential '{creds.Name}' can not be used for Run As support.");
            }

            // Role checking happens only when both the credential and the job have roles. For
            // example, job roles "Admin, Operator" split into "Admin" and "Operator", and a
            // credential role of "operator" matches because the comparison ignores case.
            if (creds?.Role != null && job.Roles != null)
            {
                // Check Roles

                var foundRole = creds.Role.Where(m => m != null).Any(role =>
                    job.Roles.Split(',', StringSplitOptions.TrimEntries).Contains(role, StringComparer.OrdinalIgnoreCase));

                if (!foundRole)
                {
                    throw new Exception($"The credential '{creds.Name}' can not be used for the roles '{job.Roles}'.");
                }
            }

            if (creds == null && environment.Credential != null)
            {
                creds = await _database.GetTable<Variable>().FirstOrDefaultAsync(m => m.Name == environment.Credential);
            }

            PSCredential credential = null;
            if (creds != null)
            {
                // The variable row names the vault and secret; a missing secret stops the job here
                // instead of opening a runspace without a credential.
                credential = _secretManagerService.GetSecret<PSCredential>(creds.Vault, creds.Name);

                if (credential == null)
                {
                    throw new Exception($"Failed to locate secret '{creds.Name}' in '{creds.Vault}'");
                }
            }

            return await RunScript(request, executionCallback, credential);
        }

        private async Task<ExecuteScriptResponse> RunScript(ExecuteScriptRequest request, IJobAgent executionCallback,
            PSCredential credential)
        {
            // A fresh unsignalled event for each run, which the state handler sets.
            _openAsync = new ManualResetEvent(false);

            var protocol = new IntegratedProtocol(executionCallback);
            var connectionInfo = GetConnectionInfo(request, credential);
            var host = new AutomationHost(protocol, _universalClient);
            var runspace = RunspaceFactory.CreateRunspace(connectionInfo, host, TypeTable.LoadDefaultTypeFiles(), null,
                "Job");
            try
            {
                runspace.StateChanged += HandleRunspaceStateChanged;
                // The open is asynchronous, so the outcome comes through
                // HandleRunspaceStateChanged, which releases the wait below.
                runspace.OpenAsync();
                if (!_openAsync.WaitOne(GetRunspaceOpenTimeout()))
                {
                    throw new TimeoutException("PowerShell did not open a local remoting runspace before the job handshake timeout elapsed.");
                }

                runspace.StateChanged -= HandleRunspaceStateChanged;

                // The wait also ends on Broken or Closed, so the state is checked again and the
                // runspace's failure reason is thrown.
                if (runspace.RunspaceStateInfo.State != RunspaceState.Opened)
                {
                    throw runspace.RunspaceStateInfo.Reason;
                }

                var settings = request.Environment;
                EnvironmentConfigService.ConfigureRunspace(settings, runspace, new PSULogger(_logger));
                _jobService = new UniversalAutomation.Host.JobService(protocol, _universalClient, new PSULogger(_logger), runspace);

                return await _jobService.ExecuteScript(request);
            }
            finally
            {
                // Removing the handler again is harmless if it was already removed. It covers the
                // timeout and exception paths, so a late state event does not reach this service.
                runspace.StateChanged -= HandleRunspaceStateChanged;
                runspace.Dispose();
				_openAsync?.Dispose();
                _openAsync = null;
            }
        }

        private TimeSpan GetRunspaceOpenTimeout()
        {
            // Throws if the configured value is not an integer. For example, a configured 60 is
            // used as is; a configured 30 with a database setting of 90 gives 90; a configured 30
            // with a database setting of 0 or no row gives 30.
            var seconds = int.Parse(_configurationService.GetSetting(ConfigurationSetting.JobHandshakeTimeout));
            if (seconds == 30)
            {
                var settings = _database.GetTable<Settings>().FirstOrDefault();
                seconds = settings?.JobHandshakeTimeout > 0 ? settings.JobHandshakeTimeout : 30;
            }

            return TimeSpan.FromSeconds(seconds);
        }

        private RunspaceConnectionInfo GetConnectionInfo(ExecuteScriptRequest request, PSCredential credential)
        {
            // To run locally:
            if (request.ComputerName == null || request.ComputerName == _nodeNameService.GetNodeName())
            {
                var executable = "powershell.exe";
                if (request.Environment?.Environment?.Type == EnvironmentType.PowerShell7)
                {
                    // PowerShell 7 environments use the located pwsh path, or the bare pwsh
                    // executable name for the platform when none is found.
                    executable = PSHostClientInfo.GetPwshPath() ??
                                 (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "pwsh.exe" : "pwsh");
                }

                var connectionInfo = new PSHostClientInfo("localhost", executable, "-NoLogo -NoProfile -s");

                if (credential != null)
                {
                    connectionInfo.Credential = credential;
                }

                return connectionInfo;
            }

            // To run remotely:
            var remoteInfo = new WSManConnectionInfo()
            {
                ComputerName = request.ComputerName,
                AuthenticationMechanism = AuthenticationMechanism.Default,
            };

            if (credential != null)
            {
                remoteInfo.Credential = credential;
            }

            return remoteInfo;
        }

        private void HandleRunspaceStateChanged(object source, RunspaceStateEventArgs stateEventArgs)
        {
            var state = stateEventArgs.RunspaceStateInfo.State;
            // Broken and Closed also release the wait, so a failed open returns at once instead of
            // waiting for the timeout.
            if (state == RunspaceState.Opened || state == RunspaceState.Broken || state == RunspaceState.Closed)
                ReleaseWait();
        }

        private void ReleaseWait()
        {
            try
            {
                // Setting the event can race with its disposal in RunScript, so an
                // ObjectDisposedException is ignored.
                _openAsync?.Set();
            }
            catch (ObjectDisposedException)
            {
                // The wait can time out while Dispose races with a late runspace state event.
            }
        }
    }
}
