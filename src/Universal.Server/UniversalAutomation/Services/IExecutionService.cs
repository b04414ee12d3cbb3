/*
 * Lists the three execution back ends and declares a disposable service that runs a job's script
 * in an environment with a request and callback, reports its kind, and can cancel.
 */
using PowerShellUniversal;
using UniversalAutomation;

namespace UniversalAutomation.Services
{
    public enum ExecutionServiceType
    {
        Grpc,
        Integrated,
        Minimal
    }
    
    public interface IExecutionService : IDisposable
    {
        ExecutionServiceType ExecutionServiceType { get; }
        Task CancelJobAsync();
        Task<ExecuteScriptResponse> ExecuteScript(Job job, ExecutionEnvironment environment, ExecuteScriptRequest request, ExecutionCallback executionCallback);
    }
}
