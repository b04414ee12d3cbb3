/*
 * Passes this assembly to ServiceRegistrar.RegisterAssembly and returns the given collection
 * unchanged so calls can chain.
 */
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Services;

namespace PowerShellUniversal.Secrets;
public static class SecretServices
{
    public static IServiceCollection AddSecretServices(this IServiceCollection services)
    {
        ServiceRegistrar.RegisterAssembly(typeof(SecretServices).Assembly);
        return services;
    }
}
