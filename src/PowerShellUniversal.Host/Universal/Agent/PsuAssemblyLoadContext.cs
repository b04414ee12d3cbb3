using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace Universal.Agent
{
    /// <summary>
    /// Resolves dependencies from the Assemblies folder next to the host, isolated from the default
    /// context.
    /// </summary>
    public class PsuAssemblyLoadContext : AssemblyLoadContext
    {
        static readonly string DependencyFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assemblies");

        public PsuAssemblyLoadContext()
        : base()
        {
        }

        protected override Assembly Load(AssemblyName assemblyName)
        {
            var path = Path.Join(DependencyFolder, assemblyName.Name + ".dll");

            if (!IsSatisfyingAssembly(assemblyName, path))
            {
                // Returning null lets the runtime fall back to default resolution.
                return null;
            }

            return LoadFromAssemblyPath(path);
        }

        private static bool IsSatisfyingAssembly(AssemblyName requiredAssemblyName, string assemblyPath) {
            if (!File.Exists(assemblyPath)) {
                return false;
            }
            var loadedAssemblyName = AssemblyName.GetAssemblyName(assemblyPath);
            // Accepts an equal or newer version; e.g. a request for 2.1 is satisfied by 2.3 but
            // not 2.0.
            return string.Equals(loadedAssemblyName.Name, requiredAssemblyName.Name, StringComparison.OrdinalIgnoreCase)
                && loadedAssemblyName.Version >= requiredAssemblyName.Version;
        }
    }
}
