/*
 * Serves job-start requests over gRPC by handing each one to an injected job invoker service,
 * first mapping script, workflow and AI prompt requests into a job context. Each method carries an
 * attribute naming the resource and action it requires.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Services;

namespace PowerShellUniversal.Automation
{
    /// <summary>
    /// Registered as transient, so each resolution gets a new instance holding whatever invoker the
    /// container supplies.
    /// </summary>
    [Service(typeof(IJobInvokerServiceGrpc), ServiceLifetime.Transient, true)]
    public class JobInvokerGrpcService : IJobInvokerServiceGrpc
    {
        IJobInvokerService jobInvokerService;

        public JobInvokerGrpcService(IJobInvokerService jobInvokerService)
        {
            this.jobInvokerService = jobInvokerService;
        }

        /// <summary>
        /// Unlike the other methods, this pairs a resource-level permission with a resolver named
        /// ScriptInvocation instead of a plain Permission attribute.
        /// </summary>
        [PermissibleResource("automation.scripts", "execute")]
        [GrpcResourceResolver("ScriptInvocation")]
        public ValueTask<InvokeScriptResponse> InvokeScript(InvokeScriptRequest request)
        {
            // The ValueTask is returned without awaiting, so the invoker's result and failures
            // reach the caller unchanged.
            return jobInvokerService.InvokeScript(JobInvocationRequestMapper.ToJobContext(request));
        }

        [Permission("automation.scripts", "execute")]
        public ValueTask<InvokeScriptResponse> RetryJob(RetryJobRequest job)
        {
            // Retry requests go to the invoker as received, with no job-context mapping.
            return jobInvokerService.RetryJob(job);
        }

        [Permission("automation.workflows", "execute")]
        public ValueTask<InvokeScriptResponse> InvokeWorkflow(InvokeWorkflowRequest request)
        {
            return jobInvokerService.InvokeWorkflow(JobInvocationRequestMapper.ToJobContext(request));
        }

        [Permission("intelligence.agents", "execute")]
        public ValueTask<InvokeScriptResponse> InvokeAiPrompt(InvokeAiPromptRequest request)
        {
            return jobInvokerService.InvokeAiPrompt(JobInvocationRequestMapper.ToJobContext(request));
        }
    }
}
