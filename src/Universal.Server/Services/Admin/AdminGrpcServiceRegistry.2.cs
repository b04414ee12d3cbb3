/*
 * Keeps one ordered list of admin gRPC service registrations and applies it in two places: against
 * the gRPC server builder to set per-service options, and against the endpoint route builder to
 * map each service with an authorization requirement. ServiceTypes exposes the same list as types.
 * Adding an entry to the array brings that service into both paths and into ServiceTypes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grpc.AspNetCore.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Routing;
using Universal.Server.Middleware;

namespace Universal.Server.Services.Admin;

internal static class AdminGrpcServiceRegistry
{
    /// <summary>
    /// Entries default to the 4 MiB message limits and disabled detailed errors; the three marked
    /// limitMessages: false skip ConfigureMessageLimits and keep whatever size and error settings
    /// the gRPC server is otherwise given.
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
    /// Built once from the array, in the same order as the registrations.
    /// </summary>
    internal static IReadOnlyList<Type> ServiceTypes { get; } = Registrations.Select(value => value.ServiceType).ToArray();

    internal static void AddServiceOptions(IGrpcServerBuilder grpc)
    {
        ArgumentNullException.ThrowIfNull(grpc);
        foreach (var registration in Registrations)
            registration.AddServiceOptions(grpc);
    }

    internal static void MapServices(IEndpointRouteBuilder endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);
        foreach (var registration in Registrations)
            registration.Map(endpoints).RequireAuthorization();
    }

    /// <summary>
    /// Non-generic base so registrations for different service types can share one array; the
    /// generic subclass supplies the type argument that AddServiceOptions&lt;T&gt; and
    /// MapGrpcService&lt;T&gt; require.
    /// </summary>
    private abstract class Registration
    {
        internal abstract Type ServiceType { get; }
        internal abstract void AddServiceOptions(IGrpcServerBuilder grpc);
        internal abstract GrpcServiceEndpointConventionBuilder Map(IEndpointRouteBuilder endpoints);
    }

    private sealed class Registration<TService>(bool limitMessages = true) : Registration
        where TService : class
    {
        internal override Type ServiceType => typeof(TService);
        internal override void AddServiceOptions(IGrpcServerBuilder grpc)
            => grpc.AddServiceOptions<TService>(options =>
            {
                // Only the size and error settings depend on limitMessages; the interceptor below
                // is added for every registered service.
                if (limitMessages) ConfigureMessageLimits(options);
                options.Interceptors.Add<AvaloniaGrpcResourcePermissionInterceptor>();
            });
        internal override GrpcServiceEndpointConventionBuilder Map(IEndpointRouteBuilder endpoints)
            => endpoints.MapGrpcService<TService>();
    }

    private static void ConfigureMessageLimits(GrpcServiceOptions options)
    {
        // With detailed errors off, exception messages from these services are not sent back to
        // clients.
        options.EnableDetailedErrors = false;
        // 4 × 1024 × 1024 = 4,194,304 fits in an int, so the cast from long keeps the value, and
        // the same bound applies to both receive and send.
        options.MaxReceiveMessageSize = (int)AdminGrpc.MaximumMessageBytes;
        options.MaxSendMessageSize = (int)AdminGrpc.MaximumMessageBytes;
    }
}
