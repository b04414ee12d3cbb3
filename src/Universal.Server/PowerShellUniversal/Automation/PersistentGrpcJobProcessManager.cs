/*
 * Runs jobs on long-lived gRPC job processes, reusing one process for each normalized pair of
 * environment and credential names. ExecuteScriptAsync gets or creates the process, registers the
 * job in _jobs while it runs, and drops the process when a failure leaves it unable to accept
 * requests. CancelJobAsync passes the request to the job's process. If the job is not registered
 * yet, it records the id so ExecuteScriptAsync cancels the job right after registering it. Process
 * creation is serialized by _processLock, and removal disposes a process only while that exact key
 * and instance pair is still stored.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace PowerShellUniversal.Automation
{
    public sealed class PersistentGrpcJobProcessManager : IDisposable
    {
        private readonly GrpcJobProcessFactory _jobProcessFactory;
        private readonly ILogger<PersistentGrpcJobProcessManager> _logger;
        private readonly ConcurrentDictionary<PersistentProcessKey, GrpcJobProcess> _processes = new();
        /// <summary>
        /// Job id to the process currently running it, present only while ExecuteScriptAsync is in
        /// progress.
        /// </summary>
        private readonly ConcurrentDictionary<long, GrpcJobProcess> _jobs = new();
        /// <summary>
        /// Cancellations that arrived before the job was registered; the byte value is ignored and
        /// only the key matters.
        /// </summary>
        private readonly ConcurrentDictionary<long, byte> _canceledJobIds = new();
        private readonly SemaphoreSlim _processLock = new(1, 1);

        public PersistentGrpcJobProcessManager(GrpcJobProcessFactory jobProcessFactory, ILogger<PersistentGrpcJobProcessManager> logger)
        {
            _jobProcessFactory = jobProcessFactory;
            _logger = logger;
        }

        public async Task<ExecuteScriptResponse> ExecuteScriptAsync(Job job, ExecutionEnvironment environment, ExecuteScriptRequest request, IJobAgent executionCallback, Variable credential)
        {
            var key = PersistentProcessKey.Create(environment, credential);
            var process = await GetOrCreateProcessAsync(key);
            // A duplicate job id fails before anything runs, and the process stays cached.
            if (!_jobs.TryAdd(job.Id, process))
            {
                throw new InvalidOperationException($"Job {job.Id} is already queued for persistent execution.");
            }

            try
            {
                // Checked after registration, so a cancellation recorded before TryAdd is applied
                // instead of lost.
                if (_canceledJobIds.TryRemove(job.Id, out _))
                {
                    await process.CancelJobAsync(job.Id);
                }

                return await process.ExecuteScriptAsync(job, environment, request, executionCallback, credential);
            }
            catch
            {
                // A healthy process survives a failed job; only one that can no longer accept
                // requests is discarded.
                if (!process.CanAcceptRequests)
                {
                    RemoveProcess(key, process);
                }

                throw;
            }
            finally
            {
                // Both entries are cleared so a later job reusing this id starts with no stale
                // process or pending cancellation.
                _jobs.TryRemove(job.Id, out _);
                _canceledJobIds.TryRemove(job.Id, out _);
            }
        }

        public async Task CancelJobAsync(long jobId)
        {
            if (_jobs.TryGetValue(jobId, out var process))
            {
                await process.CancelJobAsync(jobId);
                return;
            }

            // The job is not registered yet, so the cancellation is left for ExecuteScriptAsync to
            // apply once it registers.
            _canceledJobIds.TryAdd(jobId, 0);

            // The process may have become associated while this cancellation was racing it.
            if (_jobs.TryGetValue(jobId, out process))
            {
                // The marker is cleared because this call delivers the cancellation directly.
                _canceledJobIds.TryRemove(jobId, out _);
                await process.CancelJobAsync(jobId);
            }
        }

        public void RestartEnvironment(string environmentName)
        {
            // Applies the key's normalization, so " prod " matches keys stored as "PROD".
            var normalizedName = PersistentProcessKey.Normalize(environmentName);
            foreach (var process in _processes.Where(item => item.Key.EnvironmentName == normalizedName).ToArray())
            {
                RemoveProcess(process.Key, process.Value);
            }
        }

        private async Task<GrpcJobProcess> GetOrCreateProcessAsync(PersistentProcessKey key)
        {
            await _processLock.WaitAsync();
            try
            {
                if (_processes.TryGetValue(key, out var process))
                {
                    // A process that still accepts requests is reused; one that does not is
                    // removed and disposed before a replacement is made.
                    if (process.CanAcceptRequests)
                    {
                        return process;
                    }

                    RemoveProcess(key, process);
                }

                process = _jobProcessFactory.Create(true);
                // The indexer overwrites any entry under this key, which the removal above has
                // already dealt with.
                _processes[key] = process;
                return process;
            }
            finally
            {
                _processLock.Release();
            }
        }

        private void RemoveProcess(PersistentProcessKey key, GrpcJobProcess process)
        {
            // Removing by key and value succeeds only while the entry still holds this instance,
            // so a replacement under the same key is not disposed, and concurrent callers dispose
            // a process only once.
            if (_processes.TryRemove(new KeyValuePair<PersistentProcessKey, GrpcJobProcess>(key, process)))
            {
                _logger.LogDebug("Stopping persistent job process for environment {EnvironmentName}.", key.EnvironmentName);
                process.Dispose();
            }
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);

            foreach (var process in _processes.ToArray())
            {
                RemoveProcess(process.Key, process.Value);
            }

            _jobs.Clear();
            _canceledJobIds.Clear();
            _processLock.Dispose();
        }

        private sealed record PersistentProcessKey(string EnvironmentName, string CredentialName)
        {
            public static PersistentProcessKey Create(ExecutionEnvironment environment, Variable credential)
            {
                // A null credential or name normalizes to an empty string, so jobs without a
                // credential share one process per environment.
                return new PersistentProcessKey(Normalize(environment.Name), Normalize(credential?.Name));
            }

            public static string Normalize(string value)
            {
                return value?.Trim().ToUpperInvariant() ?? string.Empty;
            }
        }
    }
}
