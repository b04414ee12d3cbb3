using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;

namespace PowerShellUniversal.Logging;

/// <summary>
/// The logging targets as the module reaches them (New-PSULoggingTarget): rows of the
/// LoggingTargets table, gated by the platform.logging.targets permissions, written and synced
/// through the configuration service as the admin console writes them. Logging targets are
/// licensed, as in the admin console.
/// </summary>
[Service(typeof(IModelService<LoggingTarget>), ServiceLifetime.Transient, true)]
public class LoggingTargetModelService : IModelService<LoggingTarget>
{
    private readonly IDatabase _database;
    private readonly ILicenseService _licenseService;
    private readonly IUniversalConfigurationService _configuration;
    private readonly IIdentityService _identities;

    public LoggingTargetModelService(IDatabase database, ILicenseService licenseService, IUniversalConfigurationService configuration, IIdentityService identities)
    {
        _database = database;
        _licenseService = licenseService;
        _configuration = configuration;
        _identities = identities;
    }

    private void RequireLicense()
    {
        if (!_licenseService.IsLicensed()) throw new RpcException(new Status(StatusCode.FailedPrecondition, "LicenseRequired"));
    }

    [Permission("platform.logging.targets", "create")]
    public Task<LoggingTarget> CreateAsync(ModelOperationContext<LoggingTarget> context) => ManagementModelMutation.RunWithConfigurationAsync(async () =>
    {
        RequireLicense();
        await _configuration.WriteAndSyncAsync(context.Item, await _identities.GetIdentityAsync());
        return context.Item;
    });

    [Permission("platform.logging.targets", "update")]
    public Task<LoggingTarget> UpdateAsync(ModelOperationContext<LoggingTarget> context) => ManagementModelMutation.RunWithConfigurationAsync(async () =>
    {
        RequireLicense();
        await _configuration.WriteAndSyncAsync(context.Item, await _identities.GetIdentityAsync());
        return context.Item;
    });

    [Permission("platform.logging.targets", "delete")]
    public Task DeleteAsync(ModelOperationContext<LoggingTarget> context) => ManagementModelMutation.RunWithConfigurationAsync(async () =>
    {
        RequireLicense();
        var target = await _database.GetTable<LoggingTarget>().GetAsync(context.Item.Id) ?? throw new Exception("Logging target not found.");
        await _configuration.RemoveAndSyncAsync(target, await _identities.GetIdentityAsync());
    });

    [Permission("platform.logging.targets", "read")]
    public async Task<LoggingTarget> Get(LongRequest id) => await _database.GetTable<LoggingTarget>().GetAsync(id.Value);

    [Permission("platform.logging.targets", "read")]
    public async Task<IEnumerable<LoggingTarget>> GetAll() => await _database.GetTable<LoggingTarget>().GetAsync();
}
