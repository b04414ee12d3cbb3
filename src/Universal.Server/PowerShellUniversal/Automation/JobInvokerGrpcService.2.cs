/*
 * Exposes job execution over gRPC by forwarding every call to the injected IJobInvokerService;
 * script, workflow and AI prompt requests are first turned into a job context by
 * JobInvocationRequestMapper, while retries pass the request through unchanged.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Services;

namespace PowerShellUniversal.Automation
{
    /// <summary>
    /// Registered as a transient IJobInvokerServiceGrpc, so each resolution builds a new instance
    /// around the injected invoker.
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
        /// Only this method pairs its permission with a resource resolver named ScriptInvocation;
        /// the other three declare a plain Permission.
        /// </summary>
        [PermissibleResource("automation.scripts", "execute")]
        [GrpcResourceResolver("ScriptInvocation")]
        public ValueTask<InvokeScriptResponse> InvokeScript(InvokeScriptRequest request) => jobInvokerService.InvokeScript(JobInvocationRequestMapper.ToJobContext(request));
        [Permission("automation.scripts", "execute")]
        public ValueTask<InvokeScriptResponse> RetryJob(RetryJobRequest job) => jobInvokerService.RetryJob(job);
        [Permission("automation.workflows", "execute")]
        public ValueTask<InvokeScriptResponse> InvokeWorkflow(InvokeWorkflowRequest request) => jobInvokerService.InvokeWorkflow(JobInvocationRequestMapper.ToJobContext(request));
        [Permission("intelligence.agents", "execute")]
        public ValueTask<InvokeScriptResponse> InvokeAiPrompt(InvokeAiPromptRequest request) => jobInvokerService.InvokeAiPrompt(JobInvocationRequestMapper.ToJobContext(request));
    }
}
