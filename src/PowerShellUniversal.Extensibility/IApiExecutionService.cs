/*
 * Contract for running API requests: an implementation says which environments it handles, adds
 * and removes endpoints, and executes requests with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal.Extensibility                                 
{
    public interface IApiExecutionService
    {
        bool CanExecute(ExecutionEnvironment environment);
        ValueTask AddEndpointAsync(Endpoint callback);
        ValueTask<ApiResponse> ExecuteAsync(ApiRequest request, CancellationToken cancellationToken);
        ValueTask RemoveEndpointAsync(Endpoint callback);
    }
}
