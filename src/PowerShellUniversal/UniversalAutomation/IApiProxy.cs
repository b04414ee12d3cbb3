/*
 * Declares a System.ServiceModel service contract, extending IChildProcess, for an API proxy. The
 * proxy accepts an environment configuration, starts and stops in an execution environment, runs
 * API requests with cancellation, and adds or removes endpoints.
 */
using System.Threading.Tasks;
using System.ServiceModel;
using System.Threading;
using PowerShellUniversal;

namespace UniversalAutomation
{
    [ServiceContract]
    public interface IApiProxy : IChildProcess
    {
        ValueTask<string> SetEnvironment(EnvironmentConfig environmentConfig);
        ValueTask<ApiResponse> ExecuteAsync(ApiRequest request, CancellationToken cancellationToken);
        Task StartAsync(ExecutionEnvironment executionEnvironment);
        Task StopAsync();

        ValueTask AddEndpointAsync(Endpoint callback);
        ValueTask RemoveEndpointAsync(Endpoint callback);
        ProxyType ProxyType { get;  }
    }

    /// <summary>
    /// Tells a gRPC-hosted proxy apart from an integrated one.
    /// </summary>
    public enum ProxyType
    {
        Grpc,
        Integrated
    }
}
