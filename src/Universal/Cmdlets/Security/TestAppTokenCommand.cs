/*
 * Checks an app token through the server's app token client and writes the Value of the validation
 * result.
 */
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Clients;
using PowerShellUniversal.Platform;

namespace Universal.Cmdlets.Security
{
    [Cmdlet(VerbsDiagnostic.Test, "PSUAppToken")]
    public class TestAppTokenCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Token { get; set; }
        [Parameter]
        public string Identity { get; set; }
        [Parameter]
        public string Role { get; set; }

        protected override void ProcessRecord()
        {
            var appTokenClient = GetService<IAppTokenClient>();

            Identity identity = null;

            if (Identity != null)
            {
                // Role is only used when Identity is given: it becomes both the identity's single
                // role and the token's Role. Without Identity, both are null.
                identity = new Identity { Name = Identity, Roles = Role != null ? new[] { Role } : null };
            }

            var valid = appTokenClient.Validate(new AppToken { Token = Token, Identity = identity, Role = identity == null ? null : Role }).ToResult();
            WriteObject(valid.Value);
        }
    }
}
