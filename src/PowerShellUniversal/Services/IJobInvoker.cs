/*
 * Two job-invocation contracts share the same four operations (script, retry, workflow, AI prompt)
 * and the same response type. One takes an in-process JobContext; the other, a service contract,
 * takes a request message for each operation.
 */
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal.Services
{
    public interface IJobInvokerService
    {
        ValueTask<InvokeScriptResponse> InvokeScript(JobContext jobContext);
        ValueTask<InvokeScriptResponse> RetryJob(RetryJobRequest job);
        ValueTask<InvokeScriptResponse> InvokeWorkflow(JobContext jobContext);
        ValueTask<InvokeScriptResponse> InvokeAiPrompt(JobContext jobContext);
    }

    [ServiceContract]
    public interface IJobInvokerServiceGrpc
    {
        ValueTask<InvokeScriptResponse> InvokeScript(InvokeScriptRequest request);
        ValueTask<InvokeScriptResponse> RetryJob(RetryJobRequest request);
        ValueTask<InvokeScriptResponse> InvokeWorkflow(InvokeWorkflowRequest request);
        ValueTask<InvokeScriptResponse> InvokeAiPrompt(InvokeAiPromptRequest request);
    }
}
