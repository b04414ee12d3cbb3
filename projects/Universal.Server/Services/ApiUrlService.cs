using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using UniversalAutomation;

namespace PowerShellUniversal;

/// <summary>
/// The address processes the server starts (jobs, terminals, portal pages) call it back on: the
/// ApiUrl setting when set, otherwise the first address the server listens on (a wildcard host
/// as localhost).
/// </summary>
[Service(typeof(IApiUrlService), ServiceLifetime.Singleton)]
public sealed class ApiUrlService(IConfigurationService configuration, IServer server) : IApiUrlService
{
    public string GetApiUrl()
    {
        if (configuration.GetSetting(ConfigurationSetting.ApiUrl) is { Length: > 0 } apiUrl)
        {
            return apiUrl.TrimEnd('/');
        }

        var address = server.Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() ?? "http://localhost:5000";
        return address.Replace("://*", "://localhost").Replace("://+", "://localhost").Replace("://0.0.0.0", "://localhost").Replace("://[::]", "://localhost").TrimEnd('/');
    }
}
