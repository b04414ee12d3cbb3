/*
 * Finds the native library folders for the current operating system and process architecture,
 * under "runtimes/<folder>/native" beside the assembly or one directory up, and loads each file
 * there except .pdb files. LoadNativeLibraries drives the walk over the folder names that
 * GetNativeFolders returns, in order. LoadUnmanagedDll copies each file next to the assembly, then
 * loads it with LoadLibrary on Windows or dlopen elsewhere. Copy and load failures are swallowed,
 * so a file that cannot be loaded is skipped without notice.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.DotNet.PlatformAbstractions;
using System.Runtime.CompilerServices;

namespace UniversalAutomation
{
    public class NativeBinaryLoader
    {
        [DllImport("kernel32")]
        private static extern IntPtr LoadLibrary(string path);

        [DllImport ("libdl")]
        private static extern IntPtr dlopen(string path, int flags);
        
        /// <summary>
        /// Returns the native handle, or IntPtr.Zero when loading fails; LoadNativeLibraries
        /// discards the result.
        /// </summary>
        private static IntPtr LoadUnmanagedDll(string unmanagedDllName)
        {
            var folder = Path.GetDirectoryName(typeof (NativeBinaryLoader).GetTypeInfo ().Assembly.Location);
            
            var fileInfo = new FileInfo (unmanagedDllName);
            var newLocation = Path.Combine (folder, fileInfo.Name);
            try 
            {   
                // Overwrites any earlier copy; a failed copy is ignored and the load below still
                // runs.
                File.Copy (fileInfo.FullName, newLocation, true);
            } catch (Exception)
            {

            }
            // Try to load a DLL from the assembly's directory
            IntPtr pDll = IntPtr.Zero;
            try
            {
                // Path.Combine returns the second argument unchanged when it is rooted, so a full
                // path passed in is loaded from where it is.
                var localDllPath = Path.Combine (folder, unmanagedDllName);
                // Flags 2 passes RTLD_NOW to dlopen; the LoadLibrary import binds to kernel32
                // only on Windows.
                pDll = RuntimeInformation.IsOSPlatform (OSPlatform.Windows) ? LoadLibrary (localDllPath) : dlopen (localDllPath, 2);

                // The throw is caught just below, so a failed load yields IntPtr.Zero instead of
                // an exception.
                if (pDll == IntPtr.Zero)
                {
                    throw new DllNotFoundException(unmanagedDllName);
                }
            }
            catch
            {
            }
            return pDll;
        }

        
        /// <summary>
        /// Returns folder names most specific first, for example { "linux-x64" } for a 64-bit Linux
        /// process; Windows adds the generic "win" folder.
        /// </summary>
        private static string[] GetNativeFolders()
        {
            // Pointer size picks x64 or x86; an Arm process is then overridden to "arm" or "arm64".
            var arch = IntPtr.Size == 8 ? "x64" : "x86";

            if (RuntimeInformation.ProcessArchitecture == Architecture.Arm)
            {
                arch = "arm";
            }
            else if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
            {
                arch = "arm64";
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return new string[] { $"win-{arch}", "win" };
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return new string[] { $"linux-{arch}" };
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return new string[] { $"osx" };
            }
            else
            {
                // Nothing catches this, so on any other OS LoadNativeLibraries fails before
                // loading anything.
                throw new Exception("Operating system not supported: " + Microsoft.DotNet.PlatformAbstractions.RuntimeEnvironment.GetRuntimeIdentifier());
            }
        }
        
        public static void LoadNativeLibraries()
        {
            var folder = Path.GetDirectoryName(typeof(NativeBinaryLoader).Assembly.Location);

            // Try to load a DLL from the different RIDs
            foreach (var platformFolder in GetNativeFolders())
            {
                var platformRoot = Path.Combine(folder, "runtimes", platformFolder, "native");
                
                if (Directory.Exists(platformRoot) == false)
                {
                    // Falls back to the parent directory's runtimes folder; if neither exists,
                    // this folder name is skipped.
                    platformRoot = Path.Combine(folder, "..", "runtimes", platformFolder, "native");

                    if (Directory.Exists(platformRoot) == false)
                        continue;
                }

                var files = Directory.GetFiles(platformRoot);

                foreach (var item in files)
                {
                    // Debug symbol files sit beside the binaries but are not libraries.
                    if(item.EndsWith(".pdb"))
                        continue;;
                    LoadUnmanagedDll(item);
                }
            }
        }
    }
}
