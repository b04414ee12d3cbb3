/*
 * Describes an available release: version and release date as strings, download locations for the
 * Windows msi and zip and the Linux and Osx zips, per-platform flags, and notes.
 */
using System;

namespace PowerShellUniversal
{
    public class Update
    {
        public string Version { get; set; }
        public string ReleaseDate { get; set; }
        public string WinMsiUrl { get; set; }
        public string WinZipUrl { get; set; }
        public string LinuxZipUrl { get; set; }
        public string OsxZipUrl { get; set; }
        public bool Windows { get; set; }
        public bool Linux { get; set; }
        public bool Osx { get; set; }
        public string Notes { get; set; }
    }
}
