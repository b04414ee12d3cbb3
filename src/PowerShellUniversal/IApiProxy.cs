/*
 * Service contract that adds API work to IChildProcess: an environment id, environment setup,
 * start and stop, request execution, endpoint add and remove, and a runspace pool check.
 */
using ProtoBuf.Grpc;
using ProtoBuf;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Threading;

namespace PowerShellUniversal
{
    [ServiceContract]
    public interface IApiProxy : IChildProcess
    {
        long EnvironmentId { get; set; }

        ValueTask<StringRequest> SetEnvironment(EnvironmentConfig environmentConfig);

        /// <summary>
        /// Takes a cancellation token, as does IsRunspacePoolExhaustedAsync; the other calls do
        /// not.
        /// </summary>
        ValueTask<ApiResponse> ExecuteAsync(ApiRequest request, CancellationToken cancellationToken);

        Task StartAsync(ExecutionEnvironment executionEnvironment, Variable credential);

        Task StopAsync();
        ValueTask AddEndpointAsync(Endpoint callback);
        ValueTask RemoveEndpointAsync(Endpoint callback);
        /// <summary>
        /// Returns the answer wrapped in BoolRequest rather than as a bare bool.
        /// </summary>
        ValueTask<BoolRequest> IsRunspacePoolExhaustedAsync(CancellationToken cancellationToken);
    }
}
