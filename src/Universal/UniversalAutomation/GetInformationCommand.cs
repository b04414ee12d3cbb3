/*
 * Fetches the server information from the public client service and writes it to the pipeline,
 * enumerating it so that a collection is written item by item.
 */
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using System.Management.Automation;
using PowerShellUniversal.Models;
using PowerShellUniversal.Models.Workflows;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUInformation", DefaultParameterSetName = "All")]
    public class GetInformationCommand : GrpcCommand
    {
        protected override void ProcessRecord()
        {
            var reports = GetService<IPublicClient>();
            WriteObject(reports.GetServerInformation().ToResult(), true);
        }
    }
}
