using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal.Configuration;

/// <summary>
/// The folders of the script folder (the repository, or its ScriptBaseFolder), as paths
/// relative to it; the repository's own hidden folders (.universal, .git) are not script folders.
/// </summary>
[Service(typeof(IFolderService), ServiceLifetime.Transient)]
public class FolderService : IFolderService
{
    private readonly IConfigurationService _configuration;
    private readonly IDatabase _database;

    public FolderService(IConfigurationService configuration, IDatabase database)
    {
        _configuration = configuration;
        _database = database;
    }

    public IEnumerable<Folder> GetScriptFolders(string parent = null, bool recursive = false, bool flat = false)
    {
        var baseFolder = _database.GetTable<Settings>().FirstOrDefault()?.ScriptBaseFolder;
        var root = string.IsNullOrEmpty(baseFolder) ? _configuration.RepositoryDirectory : Path.Combine(_configuration.RepositoryDirectory, baseFolder);
        var start = string.IsNullOrEmpty(parent) ? root : Path.Combine(root, parent);
        if (!Directory.Exists(start))
        {
            return Array.Empty<Folder>();
        }

        var folders = GetFolders(root, start, recursive, null).ToList();
        return flat ? Flatten(folders).ToList() : folders;
    }

    private static IEnumerable<Folder> GetFolders(string root, string directory, bool recursive, Folder parent)
    {
        foreach (var child in Directory.GetDirectories(directory).Where(m => !Path.GetFileName(m).StartsWith('.')).OrderBy(m => m, StringComparer.OrdinalIgnoreCase))
        {
            var folder = new Folder(Path.GetRelativePath(root, child)) { Name = Path.GetFileName(child), Type = FolderType.Script, Parent = parent };
            if (recursive)
            {
                folder.Children = GetFolders(root, child, true, folder).ToList();
            }

            yield return folder;
        }
    }

    private static IEnumerable<Folder> Flatten(IEnumerable<Folder> folders) => folders.SelectMany(m => new[] { m }.Concat(Flatten(m.Children)));
}
