/*
 * An IFeature that reports an authentication status from configuration and adds authentication to
 * an ASP.NET Core AuthenticationBuilder. It is also given the service collection for further
 * registrations.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal
{
    public interface IAuthenticationFeature : IFeature
    {
        AuthenticationStatus GetStatus(IConfiguration configuration);
        void AddAuthentication(AuthenticationBuilder builder, IConfiguration configuration, IServiceCollection serviceCollection);
    }
}
