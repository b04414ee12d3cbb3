/*
 * Returns the licenses from the public client, writing each license as its own pipeline object. It
 * takes no parameters.
 */
using PowerShellUniversal;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSULicense")]
    public class GetLicenseCommand : GrpcCommand
    {
        protected override void ProcessRecord()
        {
            var client = GetService<IPublicClient>();
            WriteObject(client.GetLicenses().ToResult(), true);
        }
    }
}
