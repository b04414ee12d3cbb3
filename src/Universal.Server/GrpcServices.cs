/*
 * Registers gRPC endpoints on the route builder. The secret manager service is mapped directly.
 * Then every type in the PlatformServices assembly that carries a ServiceAttribute with Grpc set
 * is mapped through the generic MapGrpcService extension, called by reflection.
 */
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PowerShellUniversal;
using UniversalAutomation;

namespace Universal.Server
{
    public static class GrpcServices
    {
        /// <summary>
        /// This is the open generic method definition, closed over each discovered service type at
        /// registration time.
        /// </summary>
        static readonly MethodInfo MapGrpcService = typeof(GrpcEndpointRouteBuilderExtensions).GetMethod("MapGrpcService");

        public static void AddGrpcServices(this IEndpointRouteBuilder builder)
        {
            builder.MapGrpcService<IPublicSecretManagerService>();
            typeof(PlatformServices).Assembly.GetTypes().Where(p => p.GetCustomAttributes(typeof(ServiceAttribute), false).Length > 0)
            .ToList().ForEach(p => {
                foreach (ServiceAttribute serviceAttribute in p.GetCustomAttributes(typeof(ServiceAttribute), false).OfType<ServiceAttribute>())
                {
                    if (serviceAttribute.Grpc)
                    {
                        // Each matching attribute on a type triggers its own mapping call. The
                        // extension is static, so the invoke target is null.
                        MapGrpcService.MakeGenericMethod(p).Invoke(null, new object[] { builder });
                    }
                }
            });
        }
    }
}
