using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    /// <summary>
    /// Provides testing of endpoints
    /// </summary>
    public interface IEndpointTestService
    {
        /// <summary>
        /// Gets the URL for the test request
        /// </summary>
        string GetUrl(EndpointTestRequest request);

        /// <summary>
        /// Invokes the test request
        /// </summary>
        Task<EndpointTestResponse> InvokeTest(EndpointTestRequest request);

        /// <summary>
        /// Invokes the test request
        /// </summary>
        Task<EndpointTestResponse> InvokeTest(EndpointTestRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Gets the command for the test request
        /// </summary>
        string GetCommand(EndpointTestRequest request);
    }
}
