/*
 * Plain description of one PowerShell installation: its name, version, path and scope, with flags
 * for isolation and removability.
 */
using System;
using System.IO;

namespace PowerShellUniversal
{
    public class PowerShellVersionInfo
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public string Path { get; set; }

        public string Scope { get; set; }

        public bool Isolated { get; set; }

        public bool CanRemove { get; set; }
    }
}
