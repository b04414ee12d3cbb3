using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using UniversalAutomation.Common.Interfaces;

namespace PowerShellUniversal.Logging;

/// <summary>
/// The logging targets as the module reaches them (New-PSULoggingTarget): rows of the
/// LoggingTargets table, gated by the platform.logging.targets permissions. Logging targets are
/// licensed, as in the admin console.
/// </summary>
[Service(typeof(IModelService<LoggingTarget>), ServiceLifetime.Transient, true)]
public class LoggingTargetModelService : IModelService<LoggingTarget>
{
    private readonly IDatabase _database;
    private readonly ILicenseService _licenseService;

    public LoggingTargetModelService(IDatabase database, ILicenseService licenseService)
    {
        _database = database;
        _licenseService = licenseService;
    }

    private void RequireLicense()
    {
        if (!_licenseService.IsLicensed()) throw new RpcException(new Status(StatusCode.FailedPrecondition, "LicenseRequired"));
    }

    [Permission("platform.logging.targets", "create")]
    public Task<LoggingTarget> CreateAsync(ModelOperationContext<LoggingTarget> context) => ManagementModelMutation.RunAsync(async () =>
    {
        RequireLicense();
        return await _database.GetTable<LoggingTarget>().InsertAsync(context.Item);
    });

    [Permission("platform.logging.targets", "update")]
    public Task<LoggingTarget> UpdateAsync(ModelOperationContext<LoggingTarget> context) => ManagementModelMutation.RunAsync(async () =>
    {
        RequireLicense();
        await _database.GetTable<LoggingTarget>().UpdateAsync(context.Item);
        return context.Item;
    });

    [Permission("platform.logging.targets", "delete")]
    public Task DeleteAsync(ModelOperationContext<LoggingTarget> context) => ManagementModelMutation.RunAsync(async () =>
    {
        RequireLicense();
        var target = await _database.GetTable<LoggingTarget>().GetAsync(context.Item.Id) ?? throw new Exception("Logging target not found.");
        await _database.GetTable<LoggingTarget>().DeleteAsync(target);
    });

    [Permission("platform.logging.targets", "read")]
    public async Task<LoggingTarget> Get(LongRequest id) => await _database.GetTable<LoggingTarget>().GetAsync(id.Value);

    [Permission("platform.logging.targets", "read")]
    public async Task<IEnumerable<LoggingTarget>> GetAll() => await _database.GetTable<LoggingTarget>().GetAsync();
}
