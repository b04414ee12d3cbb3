/*
 * Builds a tag with display settings and roles, and copies the inherited read-only region flag
 * into ReadOnly. Outside configuration mode, the tag is created through the Tag model service.
 * Either way, the resulting tag is written.
 */
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.New, "PSUTag")]
    public class NewTagCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        [Parameter]
        public string Color { get; set; }

        [Parameter]
        public string FontColor { get; set; }

        [Parameter]
        public string Description { get; set; }

        [Parameter]
        public SwitchParameter DisplayInPortal { get; set; }

        [Parameter]
        public string[] Role { get; set; }

        [Parameter]
        public string Icon { get; set; }

        protected override void ProcessRecord()
        {
            // Role is assigned as the array itself, with no list conversion, and DisplayInPortal
            // is passed as the switch value.
            var tag = new Tag
            {
                Name = Name,
                Color = Color,
                Description = Description,
                ReadOnly = InReadonlyRegion,
                FontColor = FontColor,
                DisplayInPortal = DisplayInPortal,
                Role = Role,
                Icon = Icon
            };

            // In configuration mode the unsaved tag is written; otherwise the created tag from the
            // service is.
            if (!Configuration)
            {
                tag = GetService<IModelService<Tag>>().CreateAsync(tag).ToResult();
            }

            WriteObject(tag);
        }
    }
}
