/*
 * Returns triggers from the generic trigger model service, looked up by Id, filtered by name, or
 * listed in full, with all work done once in EndProcessing.
 */
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUTrigger", DefaultParameterSetName = "All")]
    public class GetTriggerCommand : GrpcCommand
    {
        [Parameter(
            Mandatory = true, 
            ParameterSetName = "Id",
            Position = 0)]
        public long Id {get; set;}
        
        [Parameter(
            Mandatory = true, 
            ParameterSetName = "Name",
            Position = 0)]
        public string Name {get; set;}

        protected override void EndProcessing()
        {
            var service = GetService<IModelService<Trigger>>();

            if (ParameterSetName == "Id")
            {
                WriteObject(service.Get(Id).ToResult(), true);
            }
            else if (ParameterSetName == "Name")
            {
                // Name filtering happens in memory after fetching every trigger and ignores case,
                // so more than one trigger is written when several names match.
                WriteObject(service.GetAll().ToResult().Where(m => m.Name.EqualsIgnoreCase(Name)), true);
            }
            else
            {
                WriteObject(service.GetAll().ToResult(), true);
            }
        }
    }
}
