using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Diagnostics;
using PowerShellUniversal.Services;

namespace PowerShellUniversal.Diagnostics
{
    /// <summary>
    /// Extension methods for configuring diagnostic services in dependency injection.
    /// </summary>
    public static class DiagnosticServices
    {
        /// <summary>
        /// Registers diagnostic services including audit logging, log export, log viewing, and Application Insights telemetry.
        /// </summary>
        /// <param name="services">The service collection to configure.</param>
        /// <param name="configuration">The application configuration, used for Application Insights settings.</param>
        /// <returns>The configured service collection for method chaining.</returns>
        public static IServiceCollection AddDiagnosticServices(this IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            // Lets attribute-marked types in this assembly, such as the profiler, be registered by
            // the shared registrar alongside the explicit registrations below.
            ServiceRegistrar.RegisterAssembly(typeof(DiagnosticServices).Assembly);

            // Transient, so each resolve gets a fresh instance and none of these services holds
            // state between callers.
            services.AddTransient<IAuditLogService, AuditLogService>();
            services.AddTransient<ILogExportService, LogExportService>();
            services.AddTransient<ILogViewerService, LogViewerService>();

            // Telemetry is only added when a connection string is configured; a missing or empty
            // value leaves Application Insights unregistered.
            if (configuration["ApplicationInsights:ConnectionString"].IsNotNullOrEmpty())
            {
                services.AddApplicationInsightsTelemetry(options =>
                {
                    options.ConnectionString = configuration["ApplicationInsights:ConnectionString"];
                });
            }

            return services;
        }
    }
}
