/*
 * Isolates a plugin's dependencies by resolving managed and native libraries from the plugin's own
 * dependency manifest. The two host assemblies in _skippedAssemblies are not resolved here, so
 * they fall back to the default context and plugin and host share one copy of their types.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace PowerShellUniversal;

public class PluginLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;
    private static readonly string[] _skippedAssemblies = { "PowerShellUniversal", "PowerShellUniversal.Extensibility" };
    public PluginLoadContext(string pluginPath)
    {
        _resolver = new AssemblyDependencyResolver(pluginPath);
    }

    protected override Assembly Load(
        AssemblyName assemblyName)
    {
        // Exact, case-sensitive match on the simple assembly name.
        if (_skippedAssemblies.Any(x => assemblyName.Name.Equals(x)))
        {
            return null;
        }

        var assemblyPath = _resolver.ResolveAssemblyToPath(assemblyName);
        if (assemblyPath != null)
        {
            return LoadFromAssemblyPath(assemblyPath);
        }

        return null;
    }

    protected override IntPtr LoadUnmanagedDll(
        string unmanagedDllName)
    {
        var libraryPath = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        if (libraryPath != null)
        {
            return LoadUnmanagedDllFromPath(libraryPath);
        }

        // Zero hands the lookup back to the runtime's default native probing.
        return IntPtr.Zero;
    }
}
