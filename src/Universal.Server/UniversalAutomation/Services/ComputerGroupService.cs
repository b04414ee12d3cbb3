/*
 * Create, update and delete each write the computer group to the database first and then, if the
 * context asks for it, call the serializer with Name as the key selector. The read methods take no
 * extra steps. The configuration script class names the file it maps to, computerGroups.ps1, and
 * gets its current items from the database.
 */
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace UniversalAutomation.Services;

[Service(typeof(IModelService<ComputerGroup>), ServiceLifetime.Transient, true)]
public class ComputerGroupService : IModelService<ComputerGroup>
{
    private IDatabase _database;
    private IPowerShellSerializer _serializer;

    public ComputerGroupService(IDatabase database, IPowerShellSerializer serializer)
    {
        _database = database;
        _serializer = serializer;
    }

    /// <summary>
    /// Each operation carries its own "platform.computergroups" permission attribute, with create,
    /// delete, update and read as the actions.
    /// </summary>
    [Permission("platform.computergroups", "create")]
    public async Task<ComputerGroup> CreateAsync(ModelOperationContext<ComputerGroup> context)
    {
        var item = context.Item;
        item = await _database.InsertAsync(item);

        // Serialization runs only after the insert has been awaited, so the serializer is called
        // after the new group is in the database.
        if (context.Serialize)
        {
            await _serializer.SerializeToFileAsync<ComputerGroup, string>(m => m.Name);
        }

        return item;
    }

    [Permission("platform.computergroups", "delete")]
    public async Task DeleteAsync(ModelOperationContext<ComputerGroup> context)
    {
        var item = context.Item;
        await _database.DeleteAsync(item);

        if (context.Serialize)
        {
            await _serializer.SerializeToFileAsync<ComputerGroup, string>(m => m.Name);
        }
    }

    [Permission("platform.computergroups", "update")]
    public async Task<ComputerGroup> UpdateAsync(ModelOperationContext<ComputerGroup> context)
    {
        var item = context.Item;
        await _database.UpdateAsync(item);

        if (context.Serialize)
        {
            await _serializer.SerializeToFileAsync<ComputerGroup, string>(m => m.Name);
        }

        return item;
    }

    [Permission("platform.computergroups", "read")]
    public async Task<ComputerGroup> Get(LongRequest id)
    {
        await Task.CompletedTask;
        // The LongRequest is cast to long and then passed to the table's Get method.
        return _database.GetTable<ComputerGroup>().Get((long)id);
    }

    [Permission("platform.computergroups", "read")]
    public async Task<IEnumerable<ComputerGroup>> GetAll()
    {
        await Task.CompletedTask;
        return _database.GetTable<ComputerGroup>().ToArray();
    }
}

public class ComputerGroupConfigurationScript : ConfigurationScript<ComputerGroup>
{
    public ComputerGroupConfigurationScript(IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<ComputerGroup>> logger, IServiceProvider serviceProvider) : base(configurationService, database, logger, serviceProvider)
    {
    }

    public override string FileName => "computerGroups.ps1";

    /// <summary>
    /// Returns a snapshot array from the database rather than a live query.
    /// </summary>
    public override IEnumerable<ComputerGroup> GetExistingItems()
    {
        return Database.Get<ComputerGroup>().ToArray();
    }
}
