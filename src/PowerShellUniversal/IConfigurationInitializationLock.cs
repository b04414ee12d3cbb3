using System;
using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal;

/// <summary>
/// Serializes first-use configuration initialization for a resource type.
/// </summary>
public interface IConfigurationInitializationLock
{
    /// <summary>
    /// Runs the initialize callback for the given resource type under the lock so first-use setup
    /// is serialized per type.
    /// </summary>
    Task ExecuteAsync(Type resourceType, Func<Task> initialize, CancellationToken cancellationToken);
}
