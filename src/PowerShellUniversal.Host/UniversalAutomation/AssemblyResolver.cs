using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using host;
using PowerShellUniversal;

namespace UniversalAutomation
{
    public class AssemblyResolver
    {
        static IHostLogger _hostLogger;

        public static void Bind(IHostLogger hostLogger)
        {
            _hostLogger = hostLogger;

            // Most PSU scripts should run in the context of PowerShell
            // However, PowerShell Host updates rely on a separate implementation
            if (Process.GetCurrentProcess().ProcessName.EqualsIgnoreCase("PowerShellUniversal.Host")) 
            {
                return;
            }

            // Without this handler, dependencies outside the probing paths fail to load; the host
            // process returns before reaching here and keeps default resolution.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        public static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Takes only the simple name before the first comma, so version, culture and public
            // key token are ignored and any version of a same-named DLL found on disk is loaded.
            var name = args.Name.Split(',')[0];

            _hostLogger.LogDebug($"OnAssemblyResolve: {args.Name}");

            try
            {
                if (name.Contains(nameof(UniversalAutomation)))
                {
                    // Can't create circular references
                    return null;
                }

                // Load DLLs directly from the root folder where we're installed
                var location = Path.GetDirectoryName(typeof(AssemblyResolver).Assembly.Location);
                var assemblyPath = Path.Combine(location, $"{name}.dll");
                // Install folder wins over the Universal module folder when both hold the DLL.
                if (File.Exists(assemblyPath))
                {
                    _hostLogger.LogDebug($"Loading assembly {assemblyPath}");
                    return Assembly.LoadFrom(assemblyPath);
                }

                // If not in the root, check the Universal module, which contains imported modules
                assemblyPath = Path.Combine(location, "Modules", "Universal", $"{name}.dll");
                if (File.Exists(assemblyPath))
                {
                    _hostLogger.LogDebug($"Loading assembly {assemblyPath}");
                    return Assembly.LoadFrom(assemblyPath);
                }

                // Returning null lets other AssemblyResolve handlers or the runtime's normal
                // failure take over.
                return null;
            }
            catch (Exception exc)
            {
                // Load failures are logged and swallowed so the resolver returns null instead of
                // throwing inside the resolve event.
                _hostLogger.LogError(exc, $"Failed to load assembly.");
            }

            return null;
        }
    }
}
