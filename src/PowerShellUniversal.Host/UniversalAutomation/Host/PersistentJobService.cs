/*
 * Runs PowerShell jobs on one shared runspace factory, with each job reporting back to its own
 * gRPC callback port. ExecuteScriptAsync creates the factory on the first request, then registers
 * a PersistentJobExecution under the request's ParentId and starts it. Callers poll
 * GetResultAsync, which hands out a finished result once and then removes and disposes the
 * execution. CancelJob works whether it arrives before or after registration, using
 * _canceledJobIds to hold early cancels. PersistentJobProtocol is the single IProtocol given to
 * every AutomationHost, and it forwards each call to whichever GrpcProtocol is set for the current
 * async flow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using PowerShellUniversal;
using PowerShellUniversal.Services;
using UniversalDashboard.Services;

namespace UniversalAutomation.Host
{
    // Execute jobs through a background service.
    public sealed class PersistentJobService : IDisposable
    {
        /// <summary>
        /// Live executions are keyed by ParentId; an entry stays until GetResultAsync returns its
        /// completed result or Dispose runs.
        /// </summary>
        private readonly ConcurrentDictionary<long, PersistentJobExecution> _executions = new ConcurrentDictionary<long, PersistentJobExecution>();
        private readonly ConcurrentDictionary<long, byte> _canceledJobIds = new ConcurrentDictionary<long, byte>();
        private readonly SemaphoreSlim _initializationLock = new SemaphoreSlim(1, 1);
        private readonly PersistentJobProtocol _protocol = new PersistentJobProtocol();
        private readonly PersistentRunspaceState _runspaceState = new PersistentRunspaceState();
        private IClient _client;
        private PSULogger _logger;
        private UDRunspaceFactory _runspaceFactory;
        private bool _disposed;

        public PersistentJobService(IClient universalClient, PSULogger logger)
        {
            _client = universalClient;
            _logger = logger;
        }

        public async Task ExecuteScriptAsync(ExecuteScriptRequest request)
        {
            if (request.Port <= 0)
            {
                throw new ArgumentException("A callback port is required for persistent job execution.", nameof(request));
            }

            // While the factory may be created, the shared protocol points at a temporary
            // GrpcProtocol for this request's port, so host output during setup goes to this
            // caller. The scope ends before the job runs.
            using (var startupProtocol = new GrpcProtocol(request.Port))
            using (_protocol.Use(startupProtocol))
            {
                await EnsureRunspaceFactoryAsync(request);
            }

            var execution = new PersistentJobExecution(request.Port, request, _protocol, _runspaceFactory, _runspaceState, _client, _logger);
            // A second request with the same ParentId is rejected while the first is still
            // registered, and its unstarted execution is disposed.
            if (!_executions.TryAdd(request.ParentId, execution))
            {
                execution.Dispose();
                throw new InvalidOperationException($"Job {request.ParentId} is already executing.");
            }

            // This picks up a CancelJob that came before TryAdd, passing the cancel on before
            // Start.
            if (_canceledJobIds.TryRemove(request.ParentId, out _))
            {
                execution.Cancel();
            }

            // The script's task is stored, not awaited, so this method returns while the job keeps
            // running.
            execution.Start();
        }

        public async Task<ExecuteScriptResponse> GetResultAsync(long jobId)
        {
            if (!_executions.TryGetValue(jobId, out var execution))
            {
                return new ExecuteScriptResponse
                {
                    Success = false,
                    Error = $"Persistent job {jobId} was not found."
                };
            }

            // Before Start, the execution's placeholder task never completes, so a job that is
            // registered but not yet started also reports Running.
            if (!execution.Task.IsCompleted)
            {
                return new ExecuteScriptResponse { Running = true };
            }

            try
            {
                // The await returns the result or rethrows the job's exception. In both cases the
                // finally block removes and disposes the execution, so a second call for the same
                // id reports not found.
                return await execution.Task;
            }
            finally
            {
                _executions.TryRemove(jobId, out _);
                execution.Dispose();
            }
        }

        public void CancelJob(long jobId)
        {
            if (_executions.TryGetValue(jobId, out var execution))
            {
                execution.Cancel();
                return;
            }

            // The cancel is recorded first and the dictionary checked again. If ExecuteScriptAsync
            // registered the job and passed its own TryRemove check between the two lookups, this
            // second lookup still reaches it.
            _canceledJobIds.TryAdd(jobId, 0);
            if (_executions.TryGetValue(jobId, out execution))
            {
                _canceledJobIds.TryRemove(jobId, out _);
                execution.Cancel();
            }
        }

        public void ResetRunspacePool()
        {
            _runspaceFactory?.ResetPool();
        }

        private async Task EnsureRunspaceFactoryAsync(ExecuteScriptRequest request)
        {
            // This is an unlocked fast path; the second check under the semaphore stops two
            // concurrent first requests from each building a factory.
            if (_runspaceFactory != null)
            {
                return;
            }

            await _initializationLock.WaitAsync();
            try
            {
                if (_runspaceFactory != null)
                {
                    return;
                }

                // The request's Environment and its nested Environment must both be set. The first
                // request's environment fixes the factory that all later jobs reuse.
                var environment = (request.Environment ?? throw new ArgumentNullException(nameof(request.Environment))).Environment
                    ?? throw new ArgumentNullException(nameof(request.Environment.Environment));
                // Every host this factory builds gets the shared PersistentJobProtocol rather than
                // a per-job protocol, which is why output is routed through the AsyncLocal.
                var runspaceFactory = JobService.CreateRunspaceFactory(
                    request,
                    () => new AutomationHost(_protocol, _client),
                    environment,
                    _client,
                    _logger);

                // The factory is published only after creation succeeds, so a failed creation
                // leaves the field null and the next request tries again.
                _runspaceFactory = runspaceFactory;
            }
            finally
            {
                _initializationLock.Release();
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            GC.SuppressFinalize(this);

            // Running jobs are cancelled before disposal, and the factory is disposed only after
            // all executions.
            foreach (var execution in _executions.Values)
            {
                execution.Cancel();
                execution.Dispose();
            }

            _executions.Clear();
            _canceledJobIds.Clear();
            _runspaceFactory?.Dispose();
            _runspaceFactory = null;
            _initializationLock.Dispose();
        }

        private sealed class PersistentJobExecution : IDisposable
        {
            private readonly GrpcProtocol _grpcProtocol;
            private readonly JobService _jobService;
            private readonly ExecuteScriptRequest _request;
            private readonly PersistentJobProtocol _protocol;

            /// <summary>
            /// This starts as the task of a TaskCompletionSource that is never completed, and it
            /// stands in until Start replaces it.
            /// </summary>
            public Task<ExecuteScriptResponse> Task { get; private set; } = new TaskCompletionSource<ExecuteScriptResponse>().Task;

            public PersistentJobExecution(
                int callbackPort,
                ExecuteScriptRequest request,
                PersistentJobProtocol protocol,
                UDRunspaceFactory runspaceFactory,
                PersistentRunspaceState runspaceState,
                IClient universalClient,
                PSULogger logger)
            {
                _grpcProtocol = new GrpcProtocol(callbackPort);
                // Each job gets its own JobService, while the runspace factory and
                // PersistentRunspaceState instances are shared across jobs.
                _jobService = new JobService(_grpcProtocol, universalClient, logger, null, runspaceFactory, runspaceState, false);
                _request = request;
                _protocol = protocol;
            }

            public void Start()
            {
                Task = ExecuteAsync();
            }

            public void Cancel()
            {
                _jobService.CancelJob();
            }

            private async Task<ExecuteScriptResponse> ExecuteAsync()
            {
                // This sets the job's GrpcProtocol as current for the async flow of ExecuteScript.
                // Prompts and output from its host then go to this job's callback port even while
                // other jobs run.
                using (_protocol.Use(_grpcProtocol))
                {
                    return await _jobService.ExecuteScript(_request);
                }
            }

            public void Dispose()
            {
                GC.SuppressFinalize(this);
                _jobService.Dispose();
                _grpcProtocol.Dispose();
            }
        }
    }

    /// <summary>
    /// One IProtocol is shared by every host the factory builds, and each call forwards to the
    /// protocol set by Use for the current async flow. The value is held in an AsyncLocal, so a
    /// value set inside an async method does not flow back to its caller, and any call made outside
    /// a Use scope throws in Current.
    /// </summary>
    internal sealed class PersistentJobProtocol : IProtocol
    {
        private readonly AsyncLocal<IProtocol> _current = new AsyncLocal<IProtocol>();

        private IProtocol Current => _current.Value ?? throw new InvalidOperationException("No persistent job protocol is active.");

        /// <summary>
        /// Scopes nest: disposing the returned object restores the protocol that was current
        /// before, so inner scopes must be disposed before outer ones.
        /// </summary>
        public IDisposable Use(IProtocol protocol)
        {
            var previous = _current.Value;
            _current.Value = protocol;
            return new ProtocolScope(this, previous);
        }

        public Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            return Current.Prompt(caption, message, descriptions);
        }

        public int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            return Current.PromptForChoice(caption, message, choices, defaultChoice);
        }

        public PSCredential PromptForCredential(string caption, string message, string userName, string targetName,
            PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            return Current.PromptForCredential(caption, message, userName, targetName, allowedCredentialTypes, options);
        }

        public PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            return Current.PromptForCredential(caption, message, userName, targetName);
        }

        public string ReadLine()
        {
            return Current.ReadLine();
        }

        public SecureString ReadLineAsSecureString()
        {
            return Current.ReadLineAsSecureString();
        }

        public void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            Current.Write(foregroundColor, backgroundColor, value);
        }

        public void Write(string value)
        {
            Current.Write(value);
        }

        public void WriteDebugLine(string message)
        {
            Current.WriteDebugLine(message);
        }

        public void WriteErrorLine(string value)
        {
            Current.WriteErrorLine(value);
        }

        public void WriteError(JobError error)
        {
            Current.WriteError(error);
        }

        public void WriteLine(string value)
        {
            Current.WriteLine(value);
        }

        public void WriteProgress(long sourceId, ProgressRecord record)
        {
            Current.WriteProgress(sourceId, record);
        }

        public void WriteVerboseLine(string message)
        {
            Current.WriteVerboseLine(message);
        }

        public void WriteWarningLine(string message)
        {
            Current.WriteWarningLine(message);
        }

        public IJobAgent JobAgent => Current.JobAgent;

        private sealed class ProtocolScope : IDisposable
        {
            private readonly PersistentJobProtocol _owner;
            private readonly IProtocol _previous;

            public ProtocolScope(PersistentJobProtocol owner, IProtocol previous)
            {
                _owner = owner;
                _previous = previous;
            }

            public void Dispose()
            {
                // This restores the previous value, which may be null, in the async flow that
                // disposes the scope.
                _owner._current.Value = _previous;
            }
        }
    }
}
