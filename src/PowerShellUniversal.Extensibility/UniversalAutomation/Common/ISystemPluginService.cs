/*
 * Contract for system-level setup hooks: registering Hangfire and the database in the service
 * collection, initializing the database from configuration, configuring the application pipeline,
 * adding authentication, and reporting authentication status from configuration.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using PowerShellUniversal;
using Microsoft.AspNetCore.Authentication;

namespace UniversalAutomation.Common
{
    public interface ISystemPluginService
    {
        void ConfigureHangfire(IServiceCollection serviceCollection, IConfiguration configuration);
        void InitializeDatabase(IConfiguration configuration);
        void AddDatabase(IServiceCollection serviceCollection);
        void Configure(IApplicationBuilder app);
        AuthenticationStatus GetAuthenticationStatus(IConfiguration configuration);
        void AddAuthentication(AuthenticationBuilder builder, IConfiguration configuration, IServiceCollection services);
    }
}
