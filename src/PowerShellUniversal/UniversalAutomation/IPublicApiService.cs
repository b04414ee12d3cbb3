/*
 * Service contract with a single call that runs an ApiRequest and returns an ApiResponse through a
 * ValueTask.
 */
using System.Management.Automation;
using System.ServiceModel;
using System.Threading.Tasks;
using PowerShellUniversal;

namespace UniversalAutomation
{
    [ServiceContract]
    public interface IPublicApiService
    {
        ValueTask<ApiResponse> ExecuteInternalAsync(ApiRequest request);
    }
}
