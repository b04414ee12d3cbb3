/*
 * Builds a Role whose access is decided either by a policy script block or, in the Claim parameter
 * set, by a claim type and value. The policy is stored as script text and child roles and
 * permissions are copied to lists. Unless Configuration is set, the role is created through the
 * model service before it is written.
 */
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace Universal
{
    [Cmdlet(VerbsCommon.New, "PSURole", DefaultParameterSetName = "Policy")]
    public class NewRoleCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }
        [Parameter]
        public string Description { get; set; }
        [Parameter(ParameterSetName = "Policy")]
        public ScriptBlock Policy { get; set; }
        [Parameter(Mandatory = true, ParameterSetName = "Claim")]
        public string ClaimType { get; set; }
        [Parameter(Mandatory = true, ParameterSetName = "Claim")]
        public string ClaimValue { get; set; }
        [Parameter]
        public SwitchParameter Disabled { get; set; }
        [Parameter]
        public string DefaultRoute { get; set; }
        [Parameter]
        public string[] Roles { get; set; }

        [Parameter]
        public string[] Permissions { get; set; }

        [Parameter]
        public int Priority { get; set; }

        protected override void ProcessRecord()
        {
            var role = new Role()
            {
                Name = Name,
                Description = Description,
                Policy = Policy?.ToString(),
                ClaimType = ClaimType,
                ClaimValue = ClaimValue, 
                Disabled = Disabled,
                ReadOnly = InReadonlyRegion,
                DefaultRoute = DefaultRoute,
                ChildRoles = Roles?.ToList(),
                Permissions = Permissions?.ToList(),
                Priority = Priority
            };

            if (ParameterSetName == "Policy" && Policy == null)
            {
                // If the Policy set is used with no script, the text $false is stored, so the
                // policy is a literal false script rather than empty.
                role.Policy= "$false";
            }
            else if (ParameterSetName == "Claim")
            {
                // Roles in the Claim set carry no policy text; Policy cannot be bound in this set
                // anyway.
                role.Policy = null;
            }

            if (!Configuration)
            {
                role = GetService<IModelService<Role>>().CreateAsync(role).ToResult();
            }

            WriteObject(role);
        }
    }
}
