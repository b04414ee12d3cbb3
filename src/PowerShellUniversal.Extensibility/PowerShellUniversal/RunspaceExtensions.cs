/*
 * Reads a runspace's host through reflection on the non-public Host property of the RunspaceBase
 * type, both looked up once in static fields.
 */
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Reflection;

namespace PowerShellUniversal;

public static class RunspaceExtensions
{
    /// <summary>
    /// First throws at type initialization if no type of this name exists in the assembly.
    /// </summary>
    private static Type _runspaceBase = typeof(Runspace).Assembly.GetTypes().First(m => m.Name.Equals("RunspaceBase"));
    private static PropertyInfo _runspaceHost = _runspaceBase.GetProperty("Host", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);

    public static T GetHost<T>(
        this Runspace runspace)
        where T : PSHost
    {
        // Returns null when the host is not a T.
        return _runspaceHost.GetValue(runspace) as T;
    }
}
