using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using UniversalAutomation;
using IEnvironmentService = Universal.Server.Services.IEnvironmentService;

namespace PowerShellUniversal.Configuration;

/// <summary>
/// The environments (environments.ps1): the admin console's and the module's create, update and
/// delete. A saved environment has its PowerShell version read again; a changed or removed one has
/// its persistent job processes stopped, so the next job starts in the new definition.
/// </summary>
[Service(typeof(IModelService<ExecutionEnvironment>), ServiceLifetime.Transient, true, RequiresDatabase = true)]
public class ExecutionEnvironmentService : IModelService<ExecutionEnvironment>
{
    private readonly IDatabase _database;
    private readonly IPowerShellSerializer _serializer;
    private readonly IServiceProvider _serviceProvider;

    public ExecutionEnvironmentService(IDatabase database, IPowerShellSerializer serializer, IServiceProvider serviceProvider)
    {
        _database = database;
        _serializer = serializer;
        _serviceProvider = serviceProvider;
    }

    private IEnvironmentService Environments => _serviceProvider.GetRequiredService<IEnvironmentService>();

    [Permission("settings.environments", "create")]
    public Task<ExecutionEnvironment> CreateAsync(ModelOperationContext<ExecutionEnvironment> context) => ManagementModelMutation.RunAsync(async () =>
    {
        var item = context.Item;
        if (_database.Any<ExecutionEnvironment>(m => m.Name == item.Name))
            throw new Exception($"Environment '{item.Name}' already exists.");

        await Environments.RefreshEnvironmentInformation(item);
        item = await _database.InsertAsync(item);
        await SerializeAsync(context);
        return item;
    });

    [Permission("settings.environments", "update")]
    public Task<ExecutionEnvironment> UpdateAsync(ModelOperationContext<ExecutionEnvironment> context) => ManagementModelMutation.RunAsync(async () =>
    {
        var item = context.Item;
        var oldName = _database.GetTable<ExecutionEnvironment>().Get(item.Id)?.Name;
        await Environments.RefreshEnvironmentInformation(item);
        await _database.UpdateAsync(item);
        await SerializeAsync(context);
        await Environments.RestartEnvironmentAsync(oldName ?? item.Name);
        return item;
    });

    [Permission("settings.environments", "delete")]
    public Task DeleteAsync(ModelOperationContext<ExecutionEnvironment> context) => ManagementModelMutation.RunAsync(async () =>
    {
        await _database.DeleteAsync(context.Item);
        await SerializeAsync(context);
        await Environments.RestartEnvironmentAsync(context.Item.Name);
    });

    [Permission("settings.environments", "read")]
    public async Task<ExecutionEnvironment> Get(LongRequest id) => await _database.GetTable<ExecutionEnvironment>().GetAsync(id);

    [Permission("settings.environments", "read")]
    public async Task<IEnumerable<ExecutionEnvironment>> GetAll() => await _database.GetTable<ExecutionEnvironment>().GetAsync();

    private Task SerializeAsync(ModelOperationContext<ExecutionEnvironment> context) =>
        context.Serialize ? _serializer.SerializeToFileAsync<ExecutionEnvironment, string>(m => m.Name) : Task.CompletedTask;
}
