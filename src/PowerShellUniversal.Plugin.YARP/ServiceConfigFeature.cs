/*
 * Registers the reverse proxy services and loads their routes and clusters from configuration.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal.Plugin.YARP;

public class ServiceConfigFeature : IServiceProviderFeature
{
    /// <summary>
    /// Routes and clusters are read from the "ReverseProxy" section, which EndpointBuilderFeature
    /// later maps as endpoints.
    /// </summary>
    public void AddServices(IServiceCollection services, IConfiguration configuration)
    {
        // Add services
        services.AddReverseProxy()
            .LoadFromConfig(configuration.GetSection("ReverseProxy"));
    }
}
