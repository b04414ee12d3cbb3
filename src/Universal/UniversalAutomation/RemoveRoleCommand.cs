/*
 * Deletes roles through the role model service. The target is either a Role object that is passed
 * or piped in, or a role loaded by its numeric id.
 */
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Clients;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Remove, "PSURole", DefaultParameterSetName = "All", ConfirmImpact = ConfirmImpact.High)]
    public class RemoveRoleCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Role", ValueFromPipeline = true, Position = 0)]
        public Role Role { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        protected override void ProcessRecord()
        {
            var rolesClient = GetService<IModelService<Role>>();

            // DeleteAsync is given a role object, so the id path loads the role first with Get.
            if (ParameterSetName == "Id")
            {
                var role = rolesClient.Get(Id).ToResult();
                rolesClient.DeleteAsync(role).ToResult();
            }
            else
            {
                // Used for every set other than "Id", once per piped role.
                rolesClient.DeleteAsync(Role).ToResult();
            }
        }
    }
}
