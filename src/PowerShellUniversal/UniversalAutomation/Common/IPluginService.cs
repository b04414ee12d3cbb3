/*
 * Declares hooks a plugin uses to set up the ASP.NET Core host. They register Hangfire, and a
 * database from a connection string, into the service collection, configure the application
 * pipeline, report authentication status from configuration, and add authentication.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;

namespace UniversalAutomation.Common
{
    public interface IPluginService
    {
        void ConfigureHangfire(IServiceCollection serviceCollection, IConfiguration configuration);
        void AddDatabase(IServiceCollection serviceCollection, string connectionString);
        void Configure(IApplicationBuilder app);
        AuthenticationStatus GetAuthenticationStatus(IConfiguration configuration);
        void AddAuthentication(AuthenticationBuilder builder, IConfiguration configuration, IServiceCollection services);
    }
}
