/*
 * Lets the server treat an in-process API execution service as a child process. Request execution
 * and endpoint registration are forwarded to IApiExecutionService unchanged. The
 * process-management members do nothing and return completed results, so start, stop, restart,
 * pool reset and environment changes have no effect here.
 */
using PowerShellUniversal.Services;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal
{
    public class PluginApiProxy : IApiProxy, IChildProcess
    {
        private readonly IApiExecutionService _executionService;

        public PluginApiProxy(IApiExecutionService executionService)
        {
            _executionService = executionService;
        }

        public long EnvironmentId { get; set; }

        public ValueTask<ApiResponse> ExecuteAsync(ApiRequest request, CancellationToken cancellationToken)
        {
            return _executionService.ExecuteAsync(request, cancellationToken);
        }

        public ValueTask AddEndpointAsync(Endpoint callback)
        {
            return _executionService.AddEndpointAsync(callback);
        }

        public ValueTask RemoveEndpointAsync(Endpoint callback)
        {
            return _executionService.RemoveEndpointAsync(callback);
        }

        public ValueTask<List<ChildRunspace>> GetRunspaces()
        {
            // A default ValueTask<T> is already completed with default(T), so callers get null
            // here rather than an empty list. The same holds for GetAssemblies and SetEnvironment.
            return new ValueTask<List<ChildRunspace>>();
        }

        public ValueTask<List<ChildProcessAssembly>> GetAssemblies()
        {
            return new ValueTask<List<ChildProcessAssembly>>();
        }

        public ValueTask ResetRunspacePool()
        {
            return ValueTask.CompletedTask;
        }

        public void Restart()
        {
        }

        public ValueTask<StringRequest> SetEnvironment(EnvironmentConfig environmentConfig)
        {
            return new ValueTask<StringRequest>();
        }

        public Task StartAsync(ExecutionEnvironment executionEnvironment)
        {
            return Task.CompletedTask;
        }

        public Task StartAsync(ExecutionEnvironment executionEnvironment, Variable credential)
        {
            return Task.CompletedTask;
        }

        public ValueTask<BoolRequest> IsRunspacePoolExhaustedAsync(CancellationToken cancellationToken)
        {
            // Returns a new BoolRequest in an already completed task without checking any runspace
            // pool.
            return new ValueTask<BoolRequest>(new BoolRequest());
        }

        public Task StopAsync()
        {
            return Task.CompletedTask;
        }
    }
}
