/*
 * Runs a configuration initializer for one resource type while holding a Hangfire distributed
 * lock, so processes sharing the same job storage run initialization for that type one at a time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;

namespace PowerShellUniversal.Configuration
{
    public sealed class ConfigurationInitializationLock : IConfigurationInitializationLock
    {
        private readonly JobStorage _storage;

        public ConfigurationInitializationLock(JobStorage storage) => _storage = storage;

        public async Task ExecuteAsync(Type resourceType, Func<Task> initialize,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var connection = _storage.GetConnection();
            // The key uses only the type's simple Name, so same-named types from different
            // namespaces share one lock; the wait is capped at 30 seconds.
            using var _ = connection.AcquireDistributedLock("psu:configuration:" + resourceType.Name,
                TimeSpan.FromSeconds(30));
            // Acquiring the lock may have blocked, so cancellation is checked again before the
            // initializer starts.
            cancellationToken.ThrowIfCancellationRequested();
            await initialize();
        }
    }
}
