/*
 * Builds a portal page from the parameters. Unless the inherited Configuration flag is set, it
 * creates the page through the page model service and writes the server's copy; when the flag is
 * set, it writes the local object unchanged.
 */
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.New, "PSUPortalPage")]
    public class NewPortalPageCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        [Parameter]
        public string Description { get; set; }

        [Parameter]
        public PortalComponentInstance[] Widget { get; set; }

        [Parameter]
        public SwitchParameter Authenticated { get; set; }

        [Parameter]
        public string[] Role { get; set; }

        [Parameter]
        public PortalContentType Type { get; set; }

        protected override void ProcessRecord()
        {
            // Widget falls back to an empty array so that Component is never null. Role is passed
            // through as given and is null when omitted.
            var page = new PortalPage()
            {
                Name = this.Name,
                Description = this.Description,
                Component = Widget ?? new PortalComponentInstance[0],
                Authenticated = Authenticated,
                Role = this.Role,
                Type = Type
            };

            // When Configuration is true, no service is called and the locally built page is the
            // output.
            if (!Configuration)
            {
                page = GetService<IModelService<PortalPage>>().CreateAsync(page).ToResult();
            }

            WriteObject(page);
        }
    }
}
