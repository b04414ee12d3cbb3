/*
 * Registers the automation job-execution services in dependency injection and configures
 * Hangfire's serialization, logging and global retry policy. At startup it mounts the Hangfire
 * dashboard behind an Administrator role check. AddAutomationServices must run during service
 * registration, and UseAutomationServices must run later on the built application.
 */
using System;
using System.Reflection;
using Hangfire;
using Hangfire.Dashboard;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Serilog;
using UniversalAutomation;
using PowerShellUniversal.Services;
using UniversalAutomation.Common;

namespace PowerShellUniversal.Automation
{
    public static class AutomationServices
    {
        public static IServiceCollection AddAutomationServices(this IServiceCollection services, IConfiguration configuration, ISystemPluginService pluginService)
        {
            ServiceRegistrar.RegisterAssembly(typeof(AutomationServices).Assembly);
            
            services.AddSingleton<IProcessManagerFactory, ProcessManagerFactory>();
            services.AddTransient<IVariableResolver, VariableResolver>();
            services.AddTransient<DefaultParameterValueService>();
            services.AddSingleton<ILanguageFactory, LanguageFactory>();
            services.AddSingleton<ITerminalManager, TerminalManager>();
            services.AddSingleton<NotebookSessionManager>();
            // The hosted service resolves the already-registered singleton, so the background
            // lifecycle and every injected consumer share one NotebookSessionManager instance
            // rather than two separate ones.
            services.AddHostedService<NotebookSessionManager>(a => a.GetRequiredService<NotebookSessionManager>());

            pluginService.ConfigureHangfire(services, configuration);


            var name = configuration["NodeName"];

            if (string.IsNullOrEmpty(name))
            {
                name = Environment.MachineName;
            }


            services.AddHangfire(hangfireConfig =>
            {
                hangfireConfig
                .SetDataCompatibilityLevel(CompatibilityLevel.Version_170)
                .UseSimpleAssemblyNameTypeSerializer()
                .UseRecommendedSerializerSettings()
                .UseColouredConsoleLogProvider()
                .UseSerilogLogProvider();
            });

            // Hangfire's default global retry filter is removed first, so only the replacement
            // below applies. That replacement disables retries and deletes a job once it fails.
            // These filters are process-wide static state, so they affect every job on this node.
            GlobalJobFilters.Filters.Remove<AutomaticRetryAttribute>();
            GlobalJobFilters.Filters.Add(new AutomaticRetryAttribute { Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete });

            services.AddHttpContextAccessor();

            services.AddHttpClient();            
            services.AddMemoryCache();
            services.AddTransient<IJobService, JobService>();
            services.AddTransient<JobDispatcher>();
            services.AddTransient<ContainerAgentService>();

            // All five implementations are kept. Resolving IEnumerable<IExecutionService> yields
            // them in this order, while resolving a single IExecutionService returns the last one,
            // RemoteAgentExecutionService.
            services.AddTransient<IExecutionService, GrpcExecutionService>();
            services.AddTransient<IExecutionService, IntegratedExecutionService>();
            services.AddTransient<IExecutionService, MinimalExecutionService>();
            services.AddTransient<IExecutionService, RemotingExecutionService>();
            services.AddTransient<IExecutionService, RemoteAgentExecutionService>();
            services.AddSingleton<GrpcJobProcessFactory>();
            services.AddSingleton<PersistentGrpcJobProcessManager>();
            services.AddSingleton<RemoteAgentConnectionRegistry>();
            services.AddTransient<RemoteAgentRepositoryService>();
            services.AddTransient<RemoteAgentCommandService>();

            services.AddTransient<ScriptParameterParser>();

            services.AddTransient<IPowerShellResolver, PowerShellResolver>();
            services.AddTransient<IScheduleDescriptionService, ScheduleDescriptionService>();
            services.AddTransient<IVariableLocatorService, VariableLocatorService>();
            services.AddTransient<IMultiPwshService, MultiPwshService>();
            services.AddSingleton<IJobProcessManager, JobProcessManager>();
            services.AddSingleton<IMiddlewarePipeline, Middleware.MiddlewarePipeline>();
            services.AddTransient<JobDispatcher>();
            AddHangfireTimeZoneResolver(services);

            return services;
        }

        /// <summary>
        /// Registers a UTC clock and the default Hangfire <see cref="ITimeZoneResolver"/>.
        /// </summary>
        public static IServiceCollection AddHangfireTimeZoneResolver(this IServiceCollection services)
        {
            // TryAdd leaves any clock registered earlier, such as a fixed test clock, in place;
            // otherwise resolvers receive a function returning the current UTC time.
            services.TryAddSingleton<Func<DateTime>>(_ => () => DateTime.UtcNow);
            return services.AddTransient<ITimeZoneResolver, DefaultTimeZoneResolver>();
        }

        public static void UseAutomationServices(this IApplicationBuilder app)
        {
            // AppPath always ends with exactly one slash. A base path of "/psu" or "/psu/" becomes
            // "/psu/", and a missing base path becomes "/".
            var options = new DashboardOptions
            {
                AppPath = (app.ApplicationServices.GetRequiredService<IConfiguration>()["Kestrel:BasePath"] ?? string.Empty)
                                .TrimEnd('/') + "/",
                Authorization = new[] { new HangfireAuthorizationFilter() }
            };

            // Dashboard requests under /hangfire pass through HangfireAuthorizationFilter before
            // any page is served.
            app.UseHangfireDashboard("/hangfire", options);


            // JobStorage.Current must already be set when this line runs, which requires storage
            // to have been configured during registration. Finished jobs then expire from storage
            // after one hour.
            JobStorage.Current.JobExpirationTimeout = TimeSpan.FromHours(1);
        }
    }

    public class HangfireAuthorizationFilter : IDashboardAuthorizationFilter
    {
        public bool Authorize(DashboardContext context)
        {
            // Only users holding the Administrator role see the dashboard. Anonymous requests
            // carry no roles and are therefore refused.
            return context.GetHttpContext().User.IsInRole("Administrator");
        }
    }
}
