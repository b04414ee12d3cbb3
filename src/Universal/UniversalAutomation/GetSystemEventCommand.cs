/*
 * Fetches the system events from the server once, in EndProcessing, and writes each event
 * separately; only the inherited connection parameters apply.
 */
using PowerShellUniversal;
using System.Management.Automation;
using System.Net.NetworkInformation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUSystemEvent", DefaultParameterSetName = "All")]
    public class GetSystemEventCommand : RemoteCommand
    {
        protected override void EndProcessing()
        {
            WriteObject(Client.GetSystemEvents().ToResult(), true);
        }
    }
}
