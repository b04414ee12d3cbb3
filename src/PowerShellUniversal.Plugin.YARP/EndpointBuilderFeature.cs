/*
 * Maps the reverse proxy's configured routes into the host's endpoint routing, using services
 * registered by ServiceConfigFeature.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal.Plugin.YARP;

public class EndpointBuilderFeature : IEndpointRouterBuilderFeature
{
    public void Configure(IEndpointRouteBuilder builder)
    {
        builder.MapReverseProxy();
    }
}
