/*
 * Runs a configuration initialization callback while holding a Hangfire distributed lock named
 * after the resource type, so concurrent callers for the same type run it one at a time.
 */
using Hangfire;

namespace PowerShellUniversal.Configuration
{
    public sealed class ConfigurationInitializationLock : IConfigurationInitializationLock
    {
        private readonly JobStorage _storage;

        public ConfigurationInitializationLock(JobStorage storage)
        {
            _storage = storage;
        }

        public async Task ExecuteAsync(Type resourceType, Func<Task> initialize, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var connection = _storage.GetConnection();
            // The using declaration keeps the lock until initialize finishes or throws, and
            // releases it along with the connection.
            using var initializationLock = connection.AcquireDistributedLock(
                "psu:configuration:" + resourceType.Name,
                TimeSpan.FromSeconds(30));
            cancellationToken.ThrowIfCancellationRequested();
            await initialize();
        }
    }
}
