/*
 * Fetches every role from the role model service and filters the list in memory. It returns the
 * first role whose name matches through EqualsIgnoreCase, the first role with the given id, or the
 * whole list.
 */
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Clients;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSURole", DefaultParameterSetName = "All")]
    public class GetRoleCommand : GrpcCommand
    {
        [Parameter(ParameterSetName = "Name", Position = 0)]
        public string Name { get; set; }

        [Parameter(ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        protected override void ProcessRecord()
        {
            var client = GetService<IModelService<Role>>();

            // All roles are loaded even when only one is asked for. When nothing matches,
            // FirstOrDefault yields null instead of throwing.
            var roles = client.GetAll().ToResult();

            if (ParameterSetName == "Name")
            {
                WriteObject(roles.FirstOrDefault(m => m.Name.EqualsIgnoreCase(Name)), true);
            }
            else if (ParameterSetName == "Id")
            {
                WriteObject(roles.FirstOrDefault(m => m.Id == Id), true);
            }
            else if (ParameterSetName == "All")
            {
                WriteObject(roles, true);
            }
        }
    }
}
