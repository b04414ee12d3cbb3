using System.Linq;
using PowerShellUniversal;
using Endpoint = PowerShellUniversal.Endpoint;

namespace UniversalAutomation.Host
{
    /// <summary>
    /// The host's endpoint runner (ApiService) under the names the in-process proxy
    /// (ApiIntegrated) calls it by.
    /// </summary>
    public class PowerShellApiService : ApiService
    {
        public PowerShellApiService(IClient universalClient) : base(universalClient)
        {
        }

        /// <summary>
        /// As the host process does with PSUModulePath, the server's bundled modules (Universal:
        /// New-PSUApiResponse...) are put on the module path the endpoints' runspaces load from.
        /// </summary>
        public string SetEnvironment(EnvironmentConfig environmentConfig)
        {
            var modules = System.IO.Path.Combine(System.AppContext.BaseDirectory, "Modules");
            var current = System.Environment.GetEnvironmentVariable("PSModulePath") ?? string.Empty;
            if (!current.Split(System.IO.Path.PathSeparator).Contains(modules))
                System.Environment.SetEnvironmentVariable("PSModulePath", modules + System.IO.Path.PathSeparator + current);
            return setEnvironment(environmentConfig);
        }

        public ApiResponse ExecuteRequest(ApiRequest request) => executeRequest(request);

        public void AddApi(Endpoint endpoint) => addApi(endpoint);

        public void DeleteApi(Endpoint endpoint) => deleteApi(endpoint);
    }
}
