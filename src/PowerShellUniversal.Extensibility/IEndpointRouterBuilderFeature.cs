/*
 * Feature contract that lets a plugin add routes to the application's endpoint route builder.
 */
using Microsoft.AspNetCore.Routing;

namespace PowerShellUniversal.Extensibility
{
    public interface IEndpointRouterBuilderFeature : IFeature
    {
        void Configure(IEndpointRouteBuilder builder);
    }
}
