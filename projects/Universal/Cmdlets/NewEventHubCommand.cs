using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace Universal.Cmdlets
{
    /// <summary>
    /// Defines an event hub (eventHubs.ps1 writes one call per hub). Read by the configuration it
    /// is returned as is; otherwise it is created on the server.
    /// </summary>
    [Cmdlet(VerbsCommon.New, "PSUEventHub")]
    public class NewEventHubCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Name { get; set; }

        protected override void EndProcessing()
        {
            var eventHub = new EventHub
            {
                Name = Name,
                ReadOnly = InReadonlyRegion
            };

            if (!Configuration)
            {
                eventHub = GetService<IModelService<EventHub>>().CreateAsync(eventHub).ToResult();
            }

            WriteObject(eventHub);
        }
    }
}
