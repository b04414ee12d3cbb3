using System;
using System.Collections.Concurrent;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PowerShellUniversal
{
    public sealed class PSUExecutionContext : IPSUExecutionContextController, IPSUExecutionContext
    {
        private readonly IJobAgent _jobAgent;
        private readonly Func<IJobAgent> _jobAgentFactory;
        /// <summary>
        /// Starts enabled and is changed only by DisableIntegratedConnection and
        /// ResetIntegratedConnection.
        /// </summary>
        private bool _integratedConnectionEnabled = true;

        public PSUExecutionContext(IClient universalClient, IJobAgent jobAgent = null, Func<IJobAgent> jobAgentFactory = null)
        {
            UniversalClient = universalClient;
            _jobAgent = jobAgent;
            _jobAgentFactory = jobAgentFactory;
        }

        /// <summary>
        /// Gets the PSU client that should be used in the pipeline.
        /// </summary>
        public IClient UniversalClient { get; }

        /// <summary>
        /// When a factory is supplied it is called on every read and takes precedence. A null
        /// result from it falls back to the fixed agent.
        /// </summary>
        public IJobAgent JobAgent => _jobAgentFactory?.Invoke() ?? _jobAgent;

        public int? IntegratedPort
        {
            get
            {
                // Null when the integrated connection is disabled or when there is no client.
                return _integratedConnectionEnabled ? UniversalClient?.InstancePort : null;
            }
        }

        /// <summary>
        /// Disables the bundled RPC/auth helpers for remote execution contexts.
        /// </summary>
        public void DisableIntegratedConnection()
        {
            _integratedConnectionEnabled = false;
        }

        /// <summary>
        /// Re-enables the bundled RPC/auth helpers after they were disabled.
        /// </summary>
        public void ResetIntegratedConnection()
        {
            _integratedConnectionEnabled = true;
        }
    }
}
