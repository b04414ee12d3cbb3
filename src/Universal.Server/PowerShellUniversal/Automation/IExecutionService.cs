/*
 * A disposable contract for running a job's script in an execution environment, with a callback,
 * and for cancelling the job.
 */
using System.Threading.Tasks;

namespace PowerShellUniversal.Automation;

public interface IExecutionService : System.IDisposable
{
    ExecutionServiceType ExecutionServiceType { get; }
    Task CancelJobAsync();
    Task<ExecuteScriptResponse> ExecuteScript(Job job, ExecutionEnvironment environment, ExecuteScriptRequest request, ExecutionCallback executionCallback);
}
