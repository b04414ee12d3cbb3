/*
 * Creates one identity per record through the identity client and writes the identity that the
 * client returns.
 */
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Clients;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.New, "PSUIdentity")]
    public class NewIdentityCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        [Parameter]
        public Role Role { get; set; }

        [Parameter]
        public System.Security.SecureString Password { get; set; }

        [Parameter]
        public string CredentialVault { get; set; }

        protected override void ProcessRecord()
        {
            var client = GetService<IIdentityClient>();

            // Only the role's name is sent, and it is null when no role is given. A SecureString
            // password is converted to plain text with SetIdentityCommand's helper, and the
            // password stays null when it is omitted.
            WriteObject(client.CreateAsync(new Identity()
            {
                Name = this.Name,
				RoleName = this.Role?.Name,
                CredentialVault = this.CredentialVault,
                Password = Password == null ? null : SetIdentityCommand.SecureStringToString(Password)
            }).ToResult());
        }
    }
}
