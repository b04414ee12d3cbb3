/*
 * Describes one package listing: its identity and version, links, descriptive text, download
 * count, type, and whether it is installed.
 */
using System;
using UniversalDashboard.Interfaces;

namespace PowerShellUniversal
{
    public class MarketplaceModule
    {
        public int Id { get; set; }
        public string NuGetId { get; set; }
        public string Version { get; set; }
        public string ProjectUrl { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Tags, Owners and Authors are single strings, not lists, so any splitting falls to the
        /// code that reads them.
        /// </summary>
        public string Tags { get; set; }
        public string Summary { get; set; }
        public bool RequireLicenseAcceptance { get; set; }
        public string Owners { get; set; }
        /// <summary>
        /// Published is held as text rather than as a date type.
        /// </summary>
        public string Published { get; set; }
        public string ReportAbuseUrl { get; set; }
        public string LicenseUrl { get; set; }
        public string IconUrl { get; set; }
        public int DownloadCount { get; set; }
        public string Description { get; set; }
        public string Authors { get; set; }
        public string Readme { get; set; }
        public MarketplaceModuleType Type { get; set; }
        public bool Installed { get; set; }
    }
}
