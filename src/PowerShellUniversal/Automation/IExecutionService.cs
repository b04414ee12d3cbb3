/*
 * Declares a disposable job runner. It names its backend kind, runs one script request for a job
 * in an execution environment while reporting through a job agent callback, and can cancel the
 * job.
 */
using System;
using System.Threading.Tasks;

namespace PowerShellUniversal.Automation
{
    public enum ExecutionServiceType
    {
        Grpc,
        Integrated,
        Minimal,
        Remoting,
        Workflow,
        Agent,
        RemoteAgent
    }
    
    public interface IExecutionService : IDisposable
    {
        ExecutionServiceType ExecutionServiceType { get; }

        Task CancelJobAsync();

        Task<ExecuteScriptResponse> ExecuteScript(Job job, ExecutionEnvironment environment, ExecuteScriptRequest request, IJobAgent executionCallback);
    }
}
