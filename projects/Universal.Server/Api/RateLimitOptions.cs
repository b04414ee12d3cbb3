using AspNetCoreRateLimit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using PowerShellUniversal;

namespace Universal.Server.Services;

/// <summary>
/// The rate limits of ratelimits.ps1 as the general rules of the IP rate-limit middleware:
/// Refresh reads the stored rules ("GET:/hello", limit per period) into the options the
/// middleware reads on every request.
/// </summary>
public class RateLimitOptions : IRateLimitOptions, IRateLimitOptionsService<IpRateLimitOptions>
{
    private readonly IServiceScopeFactory _scopes;

    public RateLimitOptions(IOptions<IpRateLimitOptions> options, IServiceScopeFactory scopes)
    {
        CurrentValue = options.Value;
        _scopes = scopes;
    }

    public IpRateLimitOptions CurrentValue { get; }

    public void Refresh()
    {
        using var scope = _scopes.CreateScope();
        CurrentValue.GeneralRules = scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<PowerShellUniversal.RateLimitRule>().ToArray()
            .Select(m => new AspNetCoreRateLimit.RateLimitRule
            {
                Endpoint = m.Endpoint,
                Limit = m.Limit,
                Period = $"{(long)m.Period.TotalSeconds}s"
            }).ToList();
    }

    /// <summary>
    /// The rate-limit middleware's services, limiting by endpoint, its counters in memory.
    /// </summary>
    public static void AddServices(IServiceCollection services)
    {
        services.Configure<IpRateLimitOptions>(options =>
        {
            options.EnableEndpointRateLimiting = true;
            options.GeneralRules = new List<AspNetCoreRateLimit.RateLimitRule>();
        });
        services.AddInMemoryRateLimiting();
        services.AddSingleton<IRateLimitConfiguration, RateLimitConfiguration>();
        services.AddSingleton<RateLimitOptions>();
        services.AddSingleton<IRateLimitOptions>(provider => provider.GetRequiredService<RateLimitOptions>());
    }
}
