/*
 * Feature contract letting a plugin register dependency-injection services with access to the
 * application configuration.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal.Extensibility
{
    public interface IServiceProviderFeature : IFeature
    {
        void AddServices(IServiceCollection services, IConfiguration configuration);
    }
}
