using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PowerShellUniversal;

/// <summary>
/// Settles where a script's file is before it is saved or authorized: in the folder its FolderId
/// names, under its file name. A path that leaves the script folder (rooted, "..", empty
/// segments) or a file name with invalid characters is refused.
/// </summary>
public static class ScriptPathResolver
{
    public static async Task<bool> TryResolveAsync(IDatabase database, Script script)
    {
        if (script == null)
        {
            return false;
        }

        // Module scripts run a module's command and have no file of their own.
        if (!string.IsNullOrEmpty(script.Module) || script.UsesSourceModulePath)
        {
            return true;
        }

        var path = script.FullPath ?? script.Name;
        if (script.FolderId is > 0)
        {
            var folder = await database.GetTable<Folder>().GetAsync(script.FolderId.Value);
            if (folder?.Path == null || string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            path = Path.Combine(folder.Path, Path.GetFileName(path));
        }

        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) ||
            path.Replace('\\', '/').Split('/').Any(segment => segment is "" or "." or "..") ||
            Path.GetFileName(path).IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return false;
        }

        script.FullPath = path;
        script.FolderPath = Path.GetDirectoryName(path);
        return true;
    }
}
