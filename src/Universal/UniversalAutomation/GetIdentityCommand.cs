/*
 * Returns identities from the identity client: all of them when no parameter is given, or the one
 * that matches a name or a numeric id.
 */
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Clients;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUIdentity", DefaultParameterSetName = "All")]
    public class GetIdentityCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Name", Position = 0)]
        public string Name { get; set; }

        /// <summary>
        /// None of these parameters takes pipeline input, so the single lookup runs once in
        /// EndProcessing instead of once per record.
        /// </summary>
        protected override void EndProcessing()
        {
            var client = GetService<IIdentityClient>();

            if (ParameterSetName == "All")
            {
                WriteObject(client.GetAllAsync().ToResult(), true);
            }
            else if (ParameterSetName == "Name")
            {
                WriteObject(client.GetAsync(Name).ToResult(), true);
            }
            else
            {
                WriteObject(client.GetByIdAsync(Id).ToResult(), true);
            }
        }
    }
}
