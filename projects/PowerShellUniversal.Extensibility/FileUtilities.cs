using System;
using System.IO;

namespace PowerShellUniversal;

/// <summary>
/// File name rules shared by the script table, the script service and the tests configuration.
/// </summary>
public static class FileUtilities
{
    /// <summary>
    /// A Pester test script: a file named *.tests.ps1 or *.test.ps1, in any case (the names the
    /// test runner collects).
    /// </summary>
    public static bool IsTestFilePath(string path)
    {
        var name = Path.GetFileName(path);
        return name != null && (name.EndsWith(".tests.ps1", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".test.ps1", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resolves path against rootPath (a relative path is taken from the root) and gives the full
    /// path only when it is the root or lies below it, so "../x" or another drive is refused.
    /// </summary>
    public static bool TryResolveContainedPath(string rootPath, string path, out string fullPath)
    {
        fullPath = null;
        if (string.IsNullOrWhiteSpace(rootPath) || path is null)
        {
            return false;
        }

        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath));
        var candidate = Path.GetFullPath(Path.Combine(root, path));
        var comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        if (!string.Equals(Path.TrimEndingDirectorySeparator(candidate), root, comparison)
            && !candidate.StartsWith(root + Path.DirectorySeparatorChar, comparison))
        {
            return false;
        }

        fullPath = candidate;
        return true;
    }
}
