/*
 * Gets the Windows PowerShell module path by calling a non-public static ModuleIntrinsics method
 * through reflection, returning null if the method or a string result is missing.
 */
using System.Management.Automation;

namespace PowerShellUniversal.Automation;

public static class EnvironmentVariableService
{
    public static string? GetWinPsModulePath()
    {
        return typeof(ModuleIntrinsics).GetMethod("GetWindowsPowerShellModulePath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.Invoke(null, null) as string;
    }
}
