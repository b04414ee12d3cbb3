/*
 * Sends one sync request to the server through the public client, carrying the Reset switch and an
 * optional File, and writes no output.
 */
using System.Management.Automation;
using System.Security;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Clients;

namespace Universal
{
    [Cmdlet(VerbsData.Sync, "PSUConfiguration")]
    public class SyncConfigurationCommand : GrpcCommand
    {
        [Parameter]
        public SwitchParameter Reset { get; set; }
        [Parameter]
        public string File { get; set; }

        protected override void ProcessRecord()
        {
            var request = new SyncRequest() { Reset = Reset, File = File };

            GetService<IPublicClient>().SyncConfiguration(request).ToResult();
        }
    }
}
