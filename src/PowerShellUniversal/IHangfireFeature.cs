/*
 * A feature that adds Hangfire services to the service collection using application configuration.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal
{
    public interface IHangfireFeature : IFeature
    {
        void ConfigureHangfire(IServiceCollection serviceProvider,  IConfiguration configuration);
    }
}
