/*
 * Cmdlet that lists event hub connections from the public client and narrows them with each filter
 * that was supplied. Every non-empty string parameter adds a case-insensitive equality filter on
 * its field. The filters run in sequence, so they combine with AND. -Active keeps only connections
 * whose Disconnected time has no value.
 */
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;
using Universal.Cmdlets;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUEventHubConnection", DefaultParameterSetName = "All")]
    public class GetEventHubConnectionCommand : GrpcCommand
    {
        [Parameter]
        public string Hub { get; set; }

        [Parameter]
        public string ServerComputerName { get; set; }

        [Parameter]
        public string RemoteComputerName { get; set; }

        [Parameter]
        public string RemoteUserName { get; set; }

        [Parameter]
        public string RemoteDomainName { get; set; }

        [Parameter]
        public SwitchParameter Active { get; set; }

        protected override void EndProcessing()
        {
            var connections = GetService<IPublicClient>().GetEventHubConnection().ToResult();

            if (!string.IsNullOrEmpty(Hub))
            {
                // Each filter materializes a new list, so later filters work on the result of
                // earlier ones; for example, -Hub A with -RemoteUserName bob keeps only bob's
                // connections to hub A.
                connections = connections.Where(c => c.EventHub.EqualsIgnoreCase(Hub)).ToList();
            }

            if (!string.IsNullOrEmpty(RemoteComputerName))
            {
                connections = connections.Where(c => c.RemoteComputer.EqualsIgnoreCase(RemoteComputerName)).ToList();
            }

            if (!string.IsNullOrEmpty(ServerComputerName))
            {
                // ServerComputerName is compared against the server-side Computer field, not
                // RemoteComputer.
                connections = connections.Where(c => c.Computer.EqualsIgnoreCase(ServerComputerName)).ToList();
            }

            if (!string.IsNullOrEmpty(RemoteUserName))
            {
                connections = connections.Where(c => c.RemoteUserName.EqualsIgnoreCase(RemoteUserName)).ToList();
            }

            if (!string.IsNullOrEmpty(RemoteDomainName))
            {
                connections = connections.Where(c => c.RemoteDomainName.EqualsIgnoreCase(RemoteDomainName)).ToList();
            }

            if (Active)
            {
                connections = connections.Where(c => !c.Disconnected.HasValue).ToList();
            }

            // With no filters given, every connection is written, one pipeline object each.
            WriteObject(connections, true);
        }
    }
}
