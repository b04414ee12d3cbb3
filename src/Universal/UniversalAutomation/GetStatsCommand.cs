/*
 * Asks the stats service for its statistics and writes the result. The cmdlet declares no
 * parameters, so "All" is its only parameter set.
 */
using PowerShellUniversal;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUStats", DefaultParameterSetName = "All")]
    public class GetStatsCommand : GrpcCommand
    {
        protected override void EndProcessing()
        {
            var client = GetService<IStatsService>();
            WriteObject(client.GetStatsAsync().ToResult(), true);
        }
    }
}
