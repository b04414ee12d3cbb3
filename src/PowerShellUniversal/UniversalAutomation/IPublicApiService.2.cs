/*
 * Public service contract that runs an ApiRequest internally and returns an ApiResponse.
 */
using Microsoft.AspNetCore.Http;
using PowerShellUniversal;
using System.Threading.Tasks;
using System.ServiceModel;

namespace UniversalAutomation
{
    [ServiceContract]
    public interface IPublicApiService
    {
        ValueTask<ApiResponse> ExecuteInternalAsync(ApiRequest request);
    }
}
