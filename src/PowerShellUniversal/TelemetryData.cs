/*
 * A plain record of usage counts (endpoints, apps, scripts, pages, identities, roles, computers,
 * agents) with operating system, version, hosting method, license flag, errors in the last hour
 * and a time stamp. Here Uptime is a TimeSpan length, not the DateTime that Stats carries.
 */
using System;

namespace PowerShellUniversal
{
    public class TelemetryData
    {
        public string Id { get; set; }
        public TimeSpan Uptime { get; set; }
        public int ErrorsInLastHour { get; set; }
        public string OperatingSystem { get; set; }
        public DateTime TimeStamp { get; set; }
        public int Endpoints { get; set; }
        public int Apps { get; set; }
        public int Scripts { get; set; }
        public int Pages { get; set; }
        public int Identities { get; set; }
        public int Roles { get; set; }
        public int Computers { get; set; }
        public int Agents { get; set; }
        public bool Licensed { get; set; }
        public string Version { get; set; }
        public string HostingMethod { get; set; }
    }
}
