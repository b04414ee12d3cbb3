/*
 * Writes the dashboard frameworks from Client.GetDashboardFrameworks to the pipeline, enumerated
 * so each one becomes its own output object.
 */
using PowerShellUniversal;
using System.Management.Automation;

namespace UniversalAutomation;

[Cmdlet(VerbsCommon.Get, "PSUDashboardFramework")]
public class GetDashboardFrameworkCommand : RemoteCommand
{
    protected override void BeginProcessing()
    {
        WriteObject(Client.GetDashboardFrameworks().ToResult(), true);
    }
}
