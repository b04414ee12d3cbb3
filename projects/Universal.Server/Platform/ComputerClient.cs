using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal;

/// <summary>
/// The computers of the cluster as the module reaches them (Get-/Set-PSUComputer,
/// Add-PSUComputerTag): rows of the Computer table with their tags. A tag's Computer points back at
/// its computer, so it is cleared before a computer is sent; an update saves the computer with its
/// tags, adding the new ones.
/// </summary>
[Service(typeof(IComputerClient), ServiceLifetime.Transient, true)]
public class ComputerClient : IComputerClient
{
    private readonly IDatabase _database;

    public ComputerClient(IDatabase database)
    {
        _database = database;
    }

    private static Computer Detach(Computer computer)
    {
        foreach (var tag in computer?.Tags ?? new List<ComputerTag>())
        {
            tag.Computer = null;
        }

        return computer;
    }

    [Permission(Resource.PlatformComputers, "read")]
    public async ValueTask<Computer> GetAsync(LongRequest id) => Detach(await _database.GetTable<Computer>().GetAsync(id.Value));

    [Permission(Resource.PlatformComputers, "read")]
    public async ValueTask<IEnumerable<Computer>> GetAllAsync() => (await _database.GetTable<Computer>().GetAsync()).Select(Detach).ToList();

    [Permission(Resource.PlatformComputers, "read")]
    public async ValueTask<ComputerTag> GetTagAsync(LongRequest id)
    {
        var tag = await _database.GetTable<ComputerTag>().GetAsync(id.Value);
        if (tag != null) tag.Computer = null;
        return tag;
    }

    [Permission(Resource.PlatformComputers, "update")]
    public async ValueTask RemoveTagAsync(ComputerTag tag) => await _database.GetTable<ComputerTag>().DeleteAsync(tag);

    [Permission(Resource.PlatformComputers, "update")]
    public async ValueTask UpdateAsync(Computer computer) => await _database.GetTable<Computer>().UpdateAsync(computer);

    [Permission(Resource.PlatformComputers, "delete")]
    public async ValueTask DeleteAsync(LongRequest id)
    {
        var computer = await _database.GetTable<Computer>().GetAsync(id.Value);
        if (computer != null) await _database.GetTable<Computer>().DeleteAsync(computer);
    }

    [Permission(Resource.PlatformComputers, "create")]
    public async ValueTask<Computer> InsertAsync(Computer computer) => Detach(await _database.GetTable<Computer>().InsertAsync(computer));
}
