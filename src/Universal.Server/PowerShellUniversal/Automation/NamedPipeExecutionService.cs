/*
 * Reports the NamedPipes execution type, while Dispose, CancelJobAsync and ExecuteScript each
 * throw NotImplementedException when called, so even a using block that disposes an instance
 * raises that exception.
 */
using System;
using System.Threading.Tasks;

namespace PowerShellUniversal.Automation;

public class NamedPipeExecutionService : IExecutionService
{
    public void Dispose()
    {
        throw new NotImplementedException();
    }

    public ExecutionServiceType ExecutionServiceType { get => ExecutionServiceType.NamedPipes;  }

    public Task CancelJobAsync()
    {
        throw new NotImplementedException();
    }

    public Task<ExecuteScriptResponse> ExecuteScript(Job job, ExecutionEnvironment environment, ExecuteScriptRequest request, ExecutionCallback executionCallback)
    {
        throw new NotImplementedException();
    }
}
