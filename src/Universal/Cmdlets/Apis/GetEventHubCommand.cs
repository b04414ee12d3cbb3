/*
 * Cmdlet that reads event hub records from the model service for EventHub and picks the lookup
 * from the parameter set PowerShell bound: a match on name, a fetch of one hub by Id, or the whole
 * list. Each branch waits on the async call with ToResult before writing.
 */
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using Universal.Cmdlets;

namespace Universal.Cmdlets.Apis
{
    [Cmdlet(VerbsCommon.Get, "PSUEventHub", DefaultParameterSetName = "All")]
    public class GetEventHubCommand : GrpcCommand
    {
        [Parameter(ValueFromPipeline = true, Position = 0, ParameterSetName = "EventHub")]
        public string Name { get; set; }

        [Parameter(ValueFromPipeline = true, Position = 0, ParameterSetName = "Id")]
        public long Id { get; set; }

        protected override void ProcessRecord()
        {
            var service = GetService<IModelService<EventHub>>();

            if (ParameterSetName == "EventHub")
            {
                // Loads every hub and keeps the first whose Name equals the argument exactly,
                // which is case-sensitive; writes null when none match.
                var eventHub = service.GetAll().ToResult().FirstOrDefault(m => m.Name == Name);
                WriteObject(eventHub);
            }
            else if (ParameterSetName == "Id")
            {
                var eventHub = service.Get(Id).ToResult();
                WriteObject(eventHub);
            }
            else
            {
                var eventHubs = service.GetAll().ToResult();
                // The true flag enumerates the collection, so each hub goes down the pipeline as
                // its own object.
                WriteObject(eventHubs, true);
            }
        }
    }
}
