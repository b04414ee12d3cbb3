/*
 * Feature hook into web host startup that registers services with configuration and then
 * configures the application pipeline.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Models;

namespace PowerShellUniversal
{
    public interface IWebServerFeature : IFeature
    {
        void ConfigureServices(IServiceCollection serviceCollection, IConfiguration configuration);
        void Configure(IApplicationBuilder app);
    }
}
