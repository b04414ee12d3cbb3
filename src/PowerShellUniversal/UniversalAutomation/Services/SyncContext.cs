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
        /// <summary>
        /// False once a newer sync of the same files has started; the check is set by the sync.
        /// </summary>
        public System.Func<bool> CurrentCheck { get; set; }
        public bool IsCurrent => CurrentCheck?.Invoke() ?? true;
    }
}
