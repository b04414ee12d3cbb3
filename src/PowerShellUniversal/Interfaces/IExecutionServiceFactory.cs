using PowerShellUniversal.Automation;

namespace PowerShellUniversal.Interfaces;

/// <summary>
/// Creates fully configured IExecutionService instances for a given job, with environment
/// resolution performed internally (checks job.Environment but does not modify it).
/// </summary>
public interface IExecutionServiceFactory
{
    /// <summary>
    /// Resolves the execution environment (job override or computer-mapped default),
    /// determines the worker type, creates the execution service, registers it on the
    /// job ThreadInformation, and returns a fully initialized IExecutionService.
    /// </summary>
    Task<IExecutionService> CreateExecutionServiceAsync(Job job, Computer computer, ExecutionEnvironment environment);
}
