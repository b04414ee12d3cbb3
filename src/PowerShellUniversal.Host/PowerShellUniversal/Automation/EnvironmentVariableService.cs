/*
 * Reads the Windows PowerShell module path through reflection on a non-public static method of
 * ModuleIntrinsics, yielding null when that method cannot be found or does not return a string.
 */
using System.Management.Automation;
using System.Reflection;
using UniversalAutomation.Host;

namespace PowerShellUniversal.Automation
{
    public static class EnvironmentVariableService {
        public static string? GetWinPsModulePath()
        {
           return typeof(global::System.Management.Automation.ModuleIntrinsics)
                .GetMethod("GetWindowsPowerShellModulePath", BindingFlags.NonPublic | BindingFlags.Static)
                ?.Invoke(null, null) as string;
        }
    }
}
