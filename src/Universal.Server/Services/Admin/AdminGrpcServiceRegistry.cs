/*
 * Keeps one fixed list of admin gRPC service registrations and drives both startup steps from it.
 * AddServiceOptions sets per-service options on the gRPC builder, and MapServices maps each
 * service as an endpoint that requires authorization. ServiceTypes exposes the same types in list
 * order. Every service gets the resource permission interceptor, and those registered with message
 * limits also get the 4 MiB cap with detailed errors turned off. A service added to the list is
 * therefore configured and mapped in both steps.
 */
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.AspNetCore.Server;
using Grpc.Core;
namespace Universal.Server.Services.Admin
{
    internal static class AdminGrpcServiceRegistry
    {
        /// <summary>
        /// Settings, authentication and intelligence pass limitMessages: false. They keep the
        /// server's default message sizes and error detail, but still get the interceptor.
        /// </summary>
        private static readonly Registration[] Registrations =
        [
            new Registration<AdminConsoleGrpcService>(),
            new Registration<AdminAutomationGrpcService>(),
            new Registration<AdminConfigurationGrpcService>(),
            new Registration<AdminManagementGrpcService>(),
            new Registration<AdminSettingsGrpcService>(limitMessages: false),
            new Registration<AdminApiGrpcService>(),
            new Registration<AdminAppGrpcService>(),
            new Registration<AdminAuthenticationGrpcService>(limitMessages: false),
            new Registration<AdminIntelligenceGrpcService>(limitMessages: false),
            new Registration<AdminTerminalGrpcService>(),
            new Registration<AdminPtyTerminalGrpcService>(),
            new Registration<AdminJobGrpcService>(),
            new Registration<AdminPortalGrpcService>(),
            new Registration<AdminNotebookGrpcService>(),
            new Registration<AdminModuleGrpcService>(),
            new Registration<AdminOperationsGrpcService>(),
            new Registration<AdminLoggingGrpcService>(),
            new Registration<AdminGitGrpcService>()
        ];

        /// <summary>
        /// Built once when the type initializes, in the same order as Registrations.
        /// </summary>
        internal static IReadOnlyList<Type> ServiceTypes { get; } = Registrations.Select(static value => value.ServiceType).ToArray();

        internal static void AddServiceOptions(IGrpcServerBuilder grpc)
        {
            ArgumentNullException.ThrowIfNull(grpc);
            foreach (var registration in Registrations) registration.AddServiceOptions(grpc);
        }

        internal static void MapServices(Microsoft.AspNetCore.Routing.IEndpointRouteBuilder endpoints)
        {
            ArgumentNullException.ThrowIfNull(endpoints);
            // RequireAuthorization without a policy name applies the default authorization policy
            // to every mapped service.
            foreach (var registration in Registrations)
                registration.Map(endpoints).RequireAuthorization();
        }

        private static void ConfigureMessageLimits(GrpcServiceOptions options)
        {
            options.EnableDetailedErrors = false;
            // The cast is lossless because 4,194,304 fits in an int.
            options.MaxReceiveMessageSize = (int)AdminGrpc.MaximumMessageBytes;
            options.MaxSendMessageSize = (int)AdminGrpc.MaximumMessageBytes;
        }

        /// <summary>
        /// A non-generic base lets registrations for different service types share one array and be
        /// looped over.
        /// </summary>
        private abstract class Registration
        {
            internal abstract Type ServiceType { get; }
            internal abstract void AddServiceOptions(IGrpcServerBuilder grpc);
            internal abstract Microsoft.AspNetCore.Builder.GrpcServiceEndpointConventionBuilder Map(Microsoft.AspNetCore.Routing.IEndpointRouteBuilder endpoints);
        }

        private sealed class Registration<TService> : Registration where TService : class
        {
            private readonly bool limitMessages;
            public Registration(bool limitMessages = true) { this.limitMessages = limitMessages; }
            internal override Type ServiceType => typeof(TService);
            internal override void AddServiceOptions(IGrpcServerBuilder grpc) => grpc.AddServiceOptions<TService>(options => {
                // The interceptor is added whatever limitMessages is; only the size and error
                // options depend on it.
                if (limitMessages) ConfigureMessageLimits(options);
                options.Interceptors.Add<Universal.Server.Middleware.AvaloniaGrpcResourcePermissionInterceptor>();
            });
            internal override Microsoft.AspNetCore.Builder.GrpcServiceEndpointConventionBuilder Map(Microsoft.AspNetCore.Routing.IEndpointRouteBuilder endpoints) => endpoints.MapGrpcService<TService>();
        }
    }
}
