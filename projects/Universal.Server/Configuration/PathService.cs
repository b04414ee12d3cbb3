using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Configuration;

/// <summary>
/// Where the repository keeps items: a relative path is under the repository folder, after the
/// item kind's base folder from the settings (ScriptBaseFolder, ApiBaseFolder).
/// </summary>
[Service(typeof(IPathService), ServiceLifetime.Transient)]
public class PathService : IPathService
{
    private readonly IConfigurationService _configuration;
    private readonly IDatabase _database;

    public PathService(IConfigurationService configuration, IDatabase database)
    {
        _configuration = configuration;
        _database = database;
    }

    private Settings Settings => _database.GetTable<Settings>().FirstOrDefault();

    public string GetScriptPath(Script script) => GetItemPath(script.FullPath ?? script.Name, Settings?.ScriptBaseFolder);

    public string GetEndpointPath(Endpoint endpoint) => GetItemPath(endpoint.Path, Settings?.ApiBaseFolder);

    public string GetItemPath(string path, string basePath = null)
    {
        if (!string.IsNullOrEmpty(path) && !Path.IsPathRooted(path))
        {
            if (!string.IsNullOrEmpty(basePath))
            {
                path = Path.Combine(basePath.TrimStart('\\', '/'), path.TrimStart('\\', '/'));
            }

            path = Path.Combine(_configuration.RepositoryDirectory, path.TrimStart('\\', '/'));
        }

        return path;
    }
}
