using System.IO;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Configuration;

/// <summary>
/// The folders of the script folder as the module reaches them (Get-PSUFolder, New-PSUFolder): rows
/// of the Folders table, which scripts name by FolderId. Listing records the folders found on disk
/// (IFolderService) that have no row yet, each with its parent; creating one makes its directory
/// under the script folder and its row; deleting one removes its directory, which must be empty.
/// </summary>
[Service(typeof(IModelService<Folder>), ServiceLifetime.Transient, true, RequiresDatabase = true)]
public class FolderModelService : IModelService<Folder>
{
    private readonly IDatabase _database;
    private readonly IConfigurationService _configuration;
    private readonly IFolderService _folders;

    public FolderModelService(IDatabase database, IConfigurationService configuration, IFolderService folders)
    {
        _database = database;
        _configuration = configuration;
        _folders = folders;
    }

    private string GetFullPath(string path)
    {
        var baseFolder = _database.GetTable<Settings>().FirstOrDefault()?.ScriptBaseFolder;
        var root = string.IsNullOrEmpty(baseFolder) ? _configuration.RepositoryDirectory : Path.Combine(_configuration.RepositoryDirectory, baseFolder);
        return Path.Combine(root, path);
    }

    [Permission("automation.scripts", "create")]
    public Task<Folder> CreateAsync(ModelOperationContext<Folder> context) => ManagementModelMutation.RunAsync(async () =>
    {
        var item = context.Item;
        var path = item.Path?.Replace('\\', '/').Trim('/');
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.Split('/').Any(m => m is "" or "." or ".."))
            throw new Exception($"'{item.Path}' is not a folder path within the script folder.");
        if (await _database.GetTable<Folder>().AnyAsync(m => m.Path == path))
            throw new Exception($"Folder '{path}' already exists.");

        Directory.CreateDirectory(GetFullPath(path));
        item.Path = path;
        item.Name ??= Path.GetFileName(path);
        item.Parent = null;
        item.ParentId = (await _database.GetTable<Folder>().FirstOrDefaultAsync(m => m.Path == Path.GetDirectoryName(path)))?.Id;
        return await _database.GetTable<Folder>().InsertAsync(item);
    });

    [Permission("automation.scripts", "update")]
    public Task<Folder> UpdateAsync(ModelOperationContext<Folder> context) => ManagementModelMutation.RunAsync(async () =>
    {
        context.Item.Parent = null;
        await _database.GetTable<Folder>().UpdateAsync(context.Item);
        return context.Item;
    });

    [Permission("automation.scripts", "delete")]
    public Task DeleteAsync(ModelOperationContext<Folder> context) => ManagementModelMutation.RunAsync(async () =>
    {
        var folder = await _database.GetTable<Folder>().GetAsync(context.Item.Id) ?? throw new Exception("Folder not found.");
        var fullPath = GetFullPath(folder.Path);
        if (Directory.Exists(fullPath) && Directory.EnumerateFileSystemEntries(fullPath).Any())
            throw new Exception($"Folder '{folder.Path}' is not empty.");
        if (Directory.Exists(fullPath))
            Directory.Delete(fullPath);
        await _database.GetTable<Folder>().DeleteAsync(folder);
    });

    [Permission("automation.scripts", "read")]
    public async Task<Folder> Get(LongRequest id) => (await GetAll()).FirstOrDefault(m => m.Id == id.Value);

    [Permission("automation.scripts", "read")]
    public async Task<IEnumerable<Folder>> GetAll()
    {
        var table = _database.GetTable<Folder>();
        var known = (await table.GetAsync()).Select(m => m.Path).ToHashSet();
        foreach (var found in _folders.GetScriptFolders(null, true, true).Where(m => known.Add(m.Path.Replace('\\', '/'))))
        {
            var path = found.Path.Replace('\\', '/');
            var parent = await table.FirstOrDefaultAsync(m => m.Path == Path.GetDirectoryName(path));
            await table.InsertAsync(new Folder(path) { Name = found.Name, Type = found.Type, ParentId = parent?.Id });
        }

        var folders = (await table.GetAsync()).ToList();
        foreach (var folder in folders)
        {
            folder.Parent = folders.FirstOrDefault(m => m.Id == folder.ParentId);
            folder.Children = new List<Folder>();
        }

        return folders;
    }
}
