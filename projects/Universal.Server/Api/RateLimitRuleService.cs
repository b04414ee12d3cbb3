using AspNetCoreRateLimit;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using UniversalAutomation;
using RateLimitRule = PowerShellUniversal.RateLimitRule;

namespace PowerShellUniversal.Api;

/// <summary>
/// The rate limits New-PSURateLimit creates (over gRPC when not in configuration mode): stored
/// rows, written back to ratelimits.ps1 when the caller asks for it; the middleware's rules are
/// read again after each change.
/// </summary>
[Service(typeof(IModelService<RateLimitRule>), ServiceLifetime.Transient, true, RequiresDatabase = true)]
public class RateLimitRuleService : IModelService<RateLimitRule>
{
    private readonly IDatabase _database;
    private readonly IPowerShellSerializer _serializer;
    private readonly IRateLimitOptions _rateLimitOptions;

    public RateLimitRuleService(IDatabase database, IPowerShellSerializer serializer, IRateLimitOptions rateLimitOptions)
    {
        _database = database;
        _serializer = serializer;
        _rateLimitOptions = rateLimitOptions;
    }

    [Permission("platform.ratelimits", "create")]
    public Task<RateLimitRule> CreateAsync(ModelOperationContext<RateLimitRule> context) => ManagementModelMutation.RunWithConfigurationAsync(async () =>
    {
        var item = await _database.InsertAsync(context.Item);
        await SaveAsync(context);
        return item;
    });

    [Permission("platform.ratelimits", "update")]
    public Task<RateLimitRule> UpdateAsync(ModelOperationContext<RateLimitRule> context) => ManagementModelMutation.RunWithConfigurationAsync(async () =>
    {
        await _database.UpdateAsync(context.Item);
        await SaveAsync(context);
        return context.Item;
    });

    [Permission("platform.ratelimits", "delete")]
    public Task DeleteAsync(ModelOperationContext<RateLimitRule> context) => ManagementModelMutation.RunWithConfigurationAsync(async () =>
    {
        await _database.DeleteAsync(context.Item);
        await SaveAsync(context);
    });

    [Permission("platform.ratelimits", "read")]
    public async Task<RateLimitRule> Get(LongRequest id) => await _database.GetTable<RateLimitRule>().GetAsync(id);

    [Permission("platform.ratelimits", "read")]
    public async Task<IEnumerable<RateLimitRule>> GetAll() => await _database.GetTable<RateLimitRule>().GetAsync();

    private async Task SaveAsync(ModelOperationContext<RateLimitRule> context)
    {
        _rateLimitOptions.Refresh();
        if (context.Serialize)
            await _serializer.SerializeToFileAsync<RateLimitRule, string>(m => m.Name);
    }
}
