/*
 * Contract for a pluggable authentication feature identified by its scheme name: it registers its
 * services, adds its scheme to the authentication builder from configuration, and configures
 * itself against the built service provider. IsEnabled has a default body returning true, so
 * implementations that omit it count as enabled.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace PowerShellUniversal.Extensibility
{
    public interface IAuthenticationMethod : IFeature
    {
        string SchemeName { get; }
        bool DynamicConfiguration { get; }

        void Configure(IServiceProvider serviceProvider, IAuthenticationSchemeProvider authenticationSchemeProvider);
        void AddServices(IServiceCollection services);
        void AddAuthentication(AuthenticationBuilder builder, IConfiguration configuration);    
        /// <summary>
        /// Whether the method's scheme is configured when authentication.ps1 is read.
        /// </summary>
        bool IsEnabled(IServiceProvider serviceProvider) => true;
    }
}
