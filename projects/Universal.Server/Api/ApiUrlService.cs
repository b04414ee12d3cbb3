using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;

namespace Universal.Server.Services;

/// <summary>
/// The URL scripts, terminals and agents call the server back on: the ApiUrl setting, else the
/// first address the server listens on (a wildcard host as localhost).
/// </summary>
[Service(typeof(IApiUrlService), ServiceLifetime.Singleton)]
public class ApiUrlService : IApiUrlService
{
    private readonly IServiceProvider _services;

    public ApiUrlService(IServiceProvider services)
    {
        _services = services;
    }

    public string GetApiUrl()
    {
        var configured = _services.GetRequiredService<IConfigurationService>().GetSetting(ConfigurationSetting.ApiUrl);
        if (!string.IsNullOrEmpty(configured))
            return configured;

        var address = _services.GetService<IServer>()?.Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault();
        return address?.Replace("://+", "://localhost").Replace("://*", "://localhost").Replace("://[::]", "://localhost").Replace("://0.0.0.0", "://localhost");
    }
}
