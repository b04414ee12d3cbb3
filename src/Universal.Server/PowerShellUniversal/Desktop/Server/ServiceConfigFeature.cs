/*
 * Registers ISystemEventService with the container as a single shared SystemEventService instance,
 * which SystemEventResource.GetScript later resolves.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal.Desktop.Server
{
    public class ServiceConfigFeature : IServiceProviderFeature
    {
        public void AddServices(IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton<ISystemEventService, SystemEventService>();
        }
    }
}
