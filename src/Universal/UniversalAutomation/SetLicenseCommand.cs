/*
 * Wraps a license key in a License object. Unless configuration mode is set, it sends the license
 * to the server through the public client and writes the license the server returns. In
 * configuration mode the unsaved local object is written instead.
 */
using PowerShellUniversal;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Set, "PSULicense")]
    public class SetLicenseCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Key { get; set; } = null!;

        protected override void ProcessRecord()
        {
            var license = new License
            {
                LicenseText = Key
            };

            if (!Configuration)
            {
                var client = GetService<IPublicClient>();
                license = client.SetLicense(license).ToResult();
            }

            WriteObject(license);
        }
    }
}
