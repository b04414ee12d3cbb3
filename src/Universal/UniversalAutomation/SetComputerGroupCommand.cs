/*
 * Edits a computer group by fetching it by Id, overwriting only the properties whose parameters
 * were passed, and sending the whole object back through UpdateAsync. A piped ComputerGroup
 * supplies just its Id, so edits made to the piped object itself are not sent.
 */
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Set, "PSUComputerGroup")]
    public class SetComputerGroupCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "ComputerGroup")]
        public ComputerGroup ComputerGroup { get; set; }

        [Parameter]
        public string Name { get; set; }
        [Parameter]
        public string Description { get; set; }
        [Parameter]
        public string[] Tags { get; set; }

        protected override void ProcessRecord()
        {
            var client = GetService<IModelService<ComputerGroup>>();

            if (ParameterSetName == "ComputerGroup")
            {
                Id = ComputerGroup.Id;
            }

            var computerGroup = client.Get(Id).ToResult();

            // Each field is gated on BoundParameters. Passing a null or empty value clears the
            // field, while omitting the parameter keeps the stored value.
            if (MyInvocation.BoundParameters.ContainsKey(nameof(Name)))
            {
                computerGroup.Name = Name;
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(Description)))
            {
                computerGroup.Description = Description;
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(Tags)))
            {
                // Tags arrive as an array and are copied into a list, so -Tags @() replaces the
                // stored tags with an empty list.
                computerGroup.Tags = Tags.ToList();
            }

            client.UpdateAsync(computerGroup).ToResult();
        }
    }
}
