/*
 * Bundles a dashboard's startup settings: environment, authentication, debug, error and logging
 * flags, a Timeout, the dashboard's id, name, theme and base path, and an optional Dashboard
 * object. The bool, int and long members are false or zero when unset, and every reference member
 * is nullable and may be absent.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class DashboardStartup
    {
        [DataMember(Order = 1)] public EnvironmentConfig? Environment { get; set; }
        [DataMember(Order = 2)] public bool Authenticated { get; set; }
        [DataMember(Order = 3)] public bool Debug { get; set; }
        [DataMember(Order = 4)] public int Timeout { get; set; }
        [DataMember(Order = 5)] public bool NotifyOnError { get; set; }
        [DataMember(Order = 6)] public bool DisableStartupLog { get; set; }
        [DataMember(Order = 7)] public long DashboardId { get; set; }
        [DataMember(Order = 8)] public string? DashboardName { get; set; }
        [DataMember(Order = 9)] public string? DefaultTheme { get; set; }
        [DataMember(Order = 10)] public bool VerboseErrorMessages { get; set; }
        [DataMember(Order = 11)] public bool DisableInteractiveHost { get; set; }
        [DataMember(Order = 12)] public Dashboard? Dashboard { get; set; }
        [DataMember(Order = 13)] public string? BasePath { get; set; }
        [DataMember(Order = 14)] public string? DownloadSpoolId { get; set; }
        [DataMember(Order = 15)] public bool UseDatabaseContent { get; set; }
    }
}
