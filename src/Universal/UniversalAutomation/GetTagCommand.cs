/*
 * Looks up tags by Id or by case-insensitive name, or returns all of them. Id and Name are both
 * mandatory at position 0, each in its own parameter set.
 */
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using System.Linq;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUTag", DefaultParameterSetName = "All")]
    public class GetTagCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Name", Position = 0)]
        public string? Name { get; set; }

        protected override void EndProcessing()
        {
            var client = GetService<IModelService<Tag>>();

            if (ParameterSetName == "Id")
                WriteObject(client.Get(Id).ToResult(), true);
            else if(ParameterSetName == "Name")
                WriteObject(client.GetAll().ToResult().Where(m => m.Name.EqualsIgnoreCase(Name)), true);
            else
                WriteObject(client.GetAll().ToResult(), true);
        }
    }
}
