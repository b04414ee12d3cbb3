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
}
