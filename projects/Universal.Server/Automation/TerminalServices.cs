using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal.Automation;

public static class TerminalServices
{
    /// <summary>
    /// The PTY terminals (the admin console's terminal service): one manager, also a hosted
    /// service so that the sessions end with the server.
    /// </summary>
    public static IServiceCollection AddTerminalServices(this IServiceCollection services)
    {
        services.AddSingleton<PtyTerminalManager>();
        services.AddSingleton<IPtyTerminalManager>(provider => provider.GetRequiredService<PtyTerminalManager>());
        services.AddHostedService(provider => provider.GetRequiredService<PtyTerminalManager>());
        return services;
    }
}
