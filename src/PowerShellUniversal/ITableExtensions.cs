/*
 * Finds a script with its parameters loaded, trying the given path, then that path with forward
 * slashes turned to backslashes, then a match on the script name.
 */
using System.Linq;

namespace PowerShellUniversal
{
    public static class ITableExtensions
    {
        public static Script GetScript(this ITable<Script> scripts, string fullPath)
        {
            // Null, empty or whitespace input returns null without querying.
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return null;
            }

            // "a/b.ps1" also matches a stored "a\b.ps1"; the reverse conversion is not tried.
            var alternateFullPath = fullPath.Replace("/", "\\");
            var script = scripts.Include(m => m.ScriptParameters)
                                .Where(m => m.FullPath == fullPath || m.FullPath == alternateFullPath)
                                .FirstOrDefault();

            if (script == null)
            {
                script = scripts.Include(m => m.ScriptParameters)
                        .Where(m => m.Name == fullPath)
                        .FirstOrDefault();
            }

            return script;
        }
    }
}
