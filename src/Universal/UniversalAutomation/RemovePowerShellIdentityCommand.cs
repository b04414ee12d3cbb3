/*
 * Deletes identities through the identity client. The target is either an Identity object that is
 * passed or piped in, or an identity found by its numeric id.
 */
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Clients;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Remove, "PSUIdentity", DefaultParameterSetName = "All", ConfirmImpact = ConfirmImpact.High)]
    public class RemovePowerShellIdentityCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Identity", ValueFromPipeline = true, Position = 0)]
        public Identity Identity { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        protected override void ProcessRecord()
        {
            var client = GetService<IIdentityClient>();

            // The id path loads the full identity first, because DeleteAsync is given an identity
            // object, not an id.
            if (ParameterSetName == "Id")
            {
                var identity = client.GetByIdAsync(Id).ToResult();
                client.DeleteAsync(identity).ToResult();
            }
            else
            {
                // Used for every set other than "Id", so with pipeline input this branch runs once
                // per piped identity.
                client.DeleteAsync(Identity).ToResult();
            }
        }
    }
}
