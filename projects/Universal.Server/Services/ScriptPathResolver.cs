namespace PowerShellUniversal;

/// <summary>
/// Works out a script's repository path from its folder and file name before the script is saved,
/// and refuses names and folders that would leave the repository.
/// </summary>
public static class ScriptPathResolver
{
    /// <summary>
    /// Sets Name, FolderPath and FullPath consistently: the folder comes from FolderId when set
    /// (it must exist), else from FolderPath, else from the directory part of FullPath. Module
    /// commands have no file and pass unchanged. False for a missing folder, a blank or invalid
    /// file name, or a path that climbs out of the repository.
    /// </summary>
    public static async Task<bool> TryResolveAsync(IDatabase database, Script script)
    {
        if (script is null)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(script.Module))
        {
            return true;
        }

        var name = string.IsNullOrWhiteSpace(script.Name) ? Path.GetFileName(script.FullPath) : script.Name;
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.IndexOfAny(['/', '\\']) >= 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return false;
        }

        var folderPath = script.FolderPath;
        if (script.FolderId is long folderId)
        {
            var folder = await database.GetTable<Folder>().GetAsync(folderId);
            if (folder is null)
            {
                return false;
            }

            folderPath = folder.Path;
        }
        else if (folderPath is null && !string.IsNullOrEmpty(script.FullPath))
        {
            folderPath = Path.GetDirectoryName(script.FullPath.Replace('\\', Path.DirectorySeparatorChar));
        }

        var fullPath = string.IsNullOrEmpty(folderPath) ? name : Path.Combine(folderPath, name);
        var root = Path.Combine(Path.GetTempPath(), "repository");
        if (Path.IsPathRooted(fullPath) || !FileUtilities.TryResolveContainedPath(root, fullPath, out _))
        {
            return false;
        }

        script.Name = name;
        script.FolderPath = string.IsNullOrEmpty(folderPath) ? null : folderPath;
        script.FullPath = fullPath;
        return true;
    }
}
