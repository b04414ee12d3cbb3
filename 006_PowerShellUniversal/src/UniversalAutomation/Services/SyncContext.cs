using PowerShellUniversal;

namespace UniversalAutomation.Services
{
    /// <summary>
    /// Bundles the inputs for one configuration sync pass, including its runspace and the collected
    /// statuses.
    /// </summary>
    public class SyncContext
    {
        public string RootPath { get; set; }
        public bool InitialSync { get; set; }
        public Module Module { get; set; }
        public string FileName { get; set; }
        public System.Management.Automation.Runspaces.Runspace Runspace { get; set; }
        public System.Collections.Generic.ICollection<ConfigurationResult> Statuses { get; set; }
        public bool SkipMiddleware { get; set; }
    }
}
