/*
 * Builds a computer group from the name, description and tags and writes it out; unless
 * Configuration is set, it first creates the group through the model service and writes the
 * returned object instead.
 */
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal
{
    [Cmdlet(VerbsCommon.New, "PSUComputerGroup")]
    public class NewComputerGroupCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }
        [Parameter()]
        public string Description { get; set; }
        [Parameter()]
        public string[] Tags { get; set; }

        protected override void ProcessRecord()
        {
            // Omitted tags stay null rather than becoming an empty list.
            var computerGroup = new ComputerGroup { Name = Name, Description = Description, Tags = Tags?.ToList() };

            if (!Configuration)
            {
                computerGroup = GetService<IModelService<ComputerGroup>>().CreateAsync(computerGroup)
                    .ToResult();
            }

            WriteObject(computerGroup);
        }
    }
}
