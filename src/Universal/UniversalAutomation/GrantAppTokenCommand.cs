/*
 * Grants app tokens through the app token client in one of three ways, chosen by parameter set.
 * The default "CurrentUser" set sends only an expiration. "Grant" takes an Identity object, and
 * "GrantCustom" takes an identity name as a string. Both named sets build a new Identity that
 * holds only a name and a system flag, join the roles into one string, and write the token the
 * client returns.
 */
using System;
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Clients;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsSecurity.Grant, "PSUAppToken", DefaultParameterSetName = "CurrentUser")]
    public class GrantAppTokenCommand : GrpcCommand
    {

        [Parameter(Mandatory = true, ParameterSetName = "Grant")]
        public Identity Identity { get; set; }

        [Parameter]
        public DateTime Expiry { get; set; } = DateTime.UtcNow.AddYears(1);

        [Parameter(Mandatory = true, ParameterSetName = "GrantCustom")]
        [Alias("UserName", "Application")]
        public string IdentityName { get; set; }


        [Parameter(ParameterSetName = "Grant")]
        [Parameter(ParameterSetName = "GrantCustom")]
        public SwitchParameter System { get; set; }

        [Parameter]
        public string Description { get; set; }

        [Parameter(ParameterSetName = "Grant")]
        [Parameter(ParameterSetName = "GrantCustom")]
        public string[] Role { get; set; } = { "Reader" };

        protected override void EndProcessing()
        {
            var tokenClient = GetService<IAppTokenClient>();

            if (ParameterSetName == "Grant")
            {
                // Only Name and System are copied from the given Identity. System is set if either
                // the switch or the identity itself has it. Aggregate joins the roles with commas,
                // e.g. { "Admin", "Reader" } becomes "Admin,Reader". An empty array makes
                // Aggregate throw an InvalidOperationException.
                var result = tokenClient.GrantAsync(new AppToken()
                {
                    Expiration = Expiry,
                    Identity = new Identity()
                    {
                        Name = Identity.Name,
                        System = System.IsPresent || Identity.System
                    },
                    Role = Role.Aggregate((x, y) => x + "," + y),
                    Description = this.Description
                }).ToResult();
                WriteObject(result);
            }
            else if (ParameterSetName == "GrantCustom")
            {
                // Same request as the "Grant" branch, but the name comes straight from
                // IdentityName and only the switch controls System.
                var task = tokenClient.GrantAsync(new AppToken()
                {
                    Expiration = Expiry,
                    Identity = new Identity()
                    {
                        Name = IdentityName,
                        System = System.IsPresent
                    },
                    Role = Role.Aggregate((x, y) => x + "," + y),
                    Description = this.Description
                }).ToResult();
                WriteObject(task);
            }
            else
            {
                // The caller's own token is requested with only Expiration set. Description is not
                // sent in this set, even when it is bound.
                var result = tokenClient.GrantUserAsync(new AppToken()
                {
                    Expiration = Expiry
                }).ToResult();
                WriteObject(result);
            }
        }
    }
}
