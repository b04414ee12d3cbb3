/*
 * Builds a portal component from the parameters. Unless the inherited Configuration flag is set,
 * it creates the component through the component model service and writes the server's copy; when
 * the flag is set, it writes the local object unchanged.
 */
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using System.Linq;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.New, "PSUPortalComponent")]
    public class NewPortalComponentCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        [Parameter]
        public string Description { get; set; }

        [Parameter]
        public string Title { get; set; }

        [Parameter]
        public string[] AvailableInBranch { get; set; }

        [Parameter]
        public PortalContentType Type { get; set; }

        protected override void ProcessRecord()
        {
            // ReadOnly is taken from the inherited InReadonlyRegion value. An omitted
            // AvailableInBranch stays null instead of becoming an empty list.
            var component = new PortalComponent()
            {
                Name = this.Name,
                Description = this.Description,
                Title = this.Title,
                ReadOnly = this.InReadonlyRegion,
                AvailableInBranch = AvailableInBranch?.ToList(),
                Type = Type
            };

            // When Configuration is true, no service is called and the locally built component is
            // the output.
            if (!Configuration)
            {
                component = GetService<IModelService<PortalComponent>>().CreateAsync(component).ToResult();
            }

            WriteObject(component);
        }
    }
}
