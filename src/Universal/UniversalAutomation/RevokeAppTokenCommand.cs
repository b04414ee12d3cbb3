/*
 * Revokes each app token that is passed or piped in, sending only its Id to the app token client.
 * Nothing is written to the pipeline.
 */
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Clients;
using Microsoft.Extensions.DependencyInjection;

namespace UniversalAutomation
{
    [Cmdlet(VerbsSecurity.Revoke, "PSUAppToken")]
    public class RevokeAppTokenCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0)]
        public AppToken AppTokenToRevoke { get; set; }

        protected override void ProcessRecord()
        {
            var client = GetService<IAppTokenClient>();
            client.RevokeAsync(AppTokenToRevoke.Id).ToResult();
        }
    }
}
