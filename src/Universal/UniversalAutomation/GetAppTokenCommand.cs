/*
 * Lists app tokens in one of three ways, chosen by parameter set: all tokens (the default "All"
 * set, used when no parameter is given), one token by numeric id, or the tokens of an identity
 * that is passed or piped in. Each result is written with collection enumeration, so every token
 * reaches the pipeline as a separate object.
 */
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Clients;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUAppToken", DefaultParameterSetName = "All")]
    public class GetAppTokenCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Identity", Position = 0, ValueFromPipeline = true)]
        public Identity Identity { get; set; }

        protected override void ProcessRecord()
        {
            var client = GetService<IAppTokenClient>();
            var identityClient = GetService<IIdentityClient>();

			if (ParameterSetName == "All")
            {
				WriteObject(client.GetAllAsync().ToResult(), true);
            }
            else if (ParameterSetName == "Identity")
            {
                // An Identity whose Id is 0 is looked up by name first. The Identity parameter is
                // then replaced with the returned identity, so the token query below uses the Id
                // that came back from that lookup.
                if (Identity.Id == 0)
                {
                    Identity = identityClient.GetAsync(Identity.Name).ToResult();
                }
                WriteObject(client.GetByIdentityAsync(Identity.Id).ToResult(), true);
            }
            else
            {
                WriteObject(client.GetAsync(Id).ToResult(), true);
            }
        }
    }
}
