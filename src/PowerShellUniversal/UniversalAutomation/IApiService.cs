/*
 * API endpoint contract that extends the public API service. Endpoints are added, looked up and
 * removed, and HTTP requests run against them. The runtime can be restarted or stopped, its
 * runspace pools reset, and its session state refreshed.
 */
using Microsoft.AspNetCore.Http;
using PowerShellUniversal;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using Endpoint = PowerShellUniversal.Endpoint;

namespace UniversalAutomation
{
    public interface IApiService : IPublicApiService
    {
        Task AddEndpointAsync(Endpoint endpoint);
        Task ExecuteAsync(HttpContext httpContext, Endpoint endpoint);
        Task ExecuteAsync(HttpContext httpContext, Endpoint endpoint, Dictionary<string, string> matchedVariables);
        Endpoint GetEndpoint(long id);
        IReadOnlyList<Endpoint> GetRegisteredEndpoints();
        Endpoint GetRegexEndpointByUrl(string url, string method, Dictionary<string, string> matchedVariables);
        /// <summary>
        /// Overload of the base ExecuteInternalAsync that also takes the HttpContext.
        /// </summary>
        new ValueTask<ApiResponse> ExecuteInternalAsync(HttpContext httpContext, ApiRequest request);
        Task RemoveEndpointAsync(Endpoint endpoint);
        Task RestartAsync();
        Task RestartAsync(ExecutionEnvironment environment);
        Task StopAsync();

        Task ResetRunspacePools();
        /// <summary>
        /// Cancellable check of whether the runspace pool has run out.
        /// </summary>
        Task<bool> IsRunspacePoolExhaustedAsync(CancellationToken cancellationToken);
        Task UpdateSessionState();
    }
}
