using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Api;

/// <summary>
/// The event hubs as the module reaches them (Get-PSUEventHub): rows of the EventHubs table, the
/// hubs Connect-PSUEventHub joins, gated by the apis.eventhubs permissions. A name is taken once,
/// ignoring case.
/// </summary>
[Service(typeof(IModelService<EventHub>), ServiceLifetime.Transient, true, RequiresDatabase = true)]
public class EventHubModelService : IModelService<EventHub>
{
    private readonly IDatabase _database;

    public EventHubModelService(IDatabase database)
    {
        _database = database;
    }

    [Permission("apis.eventhubs", "create")]
    public Task<EventHub> CreateAsync(ModelOperationContext<EventHub> context) => ManagementModelMutation.RunAsync(async () =>
    {
        var name = context.Item.Name;
        if (string.IsNullOrWhiteSpace(name))
            throw new Exception("An event hub needs a name.");
        if ((await _database.GetTable<EventHub>().GetAsync()).Any(m => name.Equals(m.Name, StringComparison.OrdinalIgnoreCase)))
            throw new Exception($"Event hub '{name}' already exists.");
        return await _database.GetTable<EventHub>().InsertAsync(context.Item);
    });

    [Permission("apis.eventhubs", "update")]
    public Task<EventHub> UpdateAsync(ModelOperationContext<EventHub> context) => ManagementModelMutation.RunAsync(async () =>
    {
        await _database.GetTable<EventHub>().UpdateAsync(context.Item);
        return context.Item;
    });

    [Permission("apis.eventhubs", "delete")]
    public Task DeleteAsync(ModelOperationContext<EventHub> context) => ManagementModelMutation.RunAsync(async () =>
    {
        var hub = await _database.GetTable<EventHub>().GetAsync(context.Item.Id) ?? throw new Exception("Event hub not found.");
        await _database.GetTable<EventHub>().DeleteAsync(hub);
    });

    [Permission("apis.eventhubs", "read")]
    public async Task<EventHub> Get(LongRequest id) => await _database.GetTable<EventHub>().GetAsync(id.Value);

    [Permission("apis.eventhubs", "read")]
    public async Task<IEnumerable<EventHub>> GetAll() => await _database.GetTable<EventHub>().GetAsync();
}
