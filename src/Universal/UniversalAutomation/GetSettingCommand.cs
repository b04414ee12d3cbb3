/*
 * Reads the server settings from the public client and writes them to the pipeline, unrolling the
 * result if it is a collection.
 */
using PowerShellUniversal;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUSetting")]
    public class GetSettingCommand : GrpcCommand
    {
        protected override void ProcessRecord()
        {
            var client = GetService<IPublicClient>();
            WriteObject(client.GetSettings().ToResult(), true);
        }
    }
}
