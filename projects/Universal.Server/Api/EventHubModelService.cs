using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using UniversalAutomation;

namespace PowerShellUniversal.Api;

/// <summary>
/// The event hubs as the module reaches them (Get-PSUEventHub): rows of the EventHubs table, the
/// hubs Connect-PSUEventHub joins, gated by the apis.eventhubs permissions, written back to
/// eventHubs.ps1 when the caller asks for it. A name is taken once, ignoring case.
/// </summary>
[Service(typeof(IModelService<EventHub>), ServiceLifetime.Transient, true, RequiresDatabase = true)]
public class EventHubModelService : IModelService<EventHub>
{
    private readonly IDatabase _database;
    private readonly IPowerShellSerializer _serializer;

    public EventHubModelService(IDatabase database, IPowerShellSerializer serializer)
    {
        _database = database;
        _serializer = serializer;
    }

    [Permission("apis.eventhubs", "create")]
    public Task<EventHub> CreateAsync(ModelOperationContext<EventHub> context) => ManagementModelMutation.RunAsync(async () =>
    {
        var name = context.Item.Name;
        if (string.IsNullOrWhiteSpace(name))
            throw new Exception("An event hub needs a name.");
        if ((await _database.GetTable<EventHub>().GetAsync()).Any(m => name.Equals(m.Name, StringComparison.OrdinalIgnoreCase)))
            throw new Exception($"Event hub '{name}' already exists.");
        var item = await _database.GetTable<EventHub>().InsertAsync(context.Item);
        await SerializeAsync(context);
        return item;
    });

    [Permission("apis.eventhubs", "update")]
    public Task<EventHub> UpdateAsync(ModelOperationContext<EventHub> context) => ManagementModelMutation.RunAsync(async () =>
    {
        await _database.GetTable<EventHub>().UpdateAsync(context.Item);
        await SerializeAsync(context);
        return context.Item;
    });

    [Permission("apis.eventhubs", "delete")]
    public Task DeleteAsync(ModelOperationContext<EventHub> context) => ManagementModelMutation.RunAsync(async () =>
    {
        var hub = await _database.GetTable<EventHub>().GetAsync(context.Item.Id) ?? throw new Exception("Event hub not found.");
        await _database.GetTable<EventHub>().DeleteAsync(hub);
        await SerializeAsync(context);
    });

    [Permission("apis.eventhubs", "read")]
    public async Task<EventHub> Get(LongRequest id) => await _database.GetTable<EventHub>().GetAsync(id.Value);

    [Permission("apis.eventhubs", "read")]
    public async Task<IEnumerable<EventHub>> GetAll() => await _database.GetTable<EventHub>().GetAsync();

    private Task SerializeAsync(ModelOperationContext<EventHub> context) =>
        context.Serialize ? _serializer.SerializeToFileAsync<EventHub, string>(m => m.Name) : Task.CompletedTask;
}
