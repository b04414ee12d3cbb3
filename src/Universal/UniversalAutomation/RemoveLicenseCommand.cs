/*
 * Removes a license through the public client. Licenses can be piped in, and each one is removed
 * in its own ProcessRecord call. Nothing is written to the pipeline.
 */
using PowerShellUniversal;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Remove, "PSULicense")]
    public class RemoveLicenseCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true)]
        public License License { get; set; } = null!;

        protected override void ProcessRecord()
        {
            var client = GetService<IPublicClient>();
            client.RemoveLicense(License).ToResult();
        }
    }
}
