/*
 * Bundles the arguments of one Endpoint registration: id, roles, calling cmdlet, extra values, and
 * the websocket and static flags.
 */
using PowerShellUniversal;

namespace UniversalDashboard.Models
{
	public class EndpointRegistrationContext
	{
		public string Id { get; set; }
		public string[] Roles { get; set; }
		public System.Management.Automation.PSCmdlet Cmdlet { get; set; }
		public System.Collections.Hashtable Values { get; set;  }
		public bool Websocket { get; set; }
		public bool StaticEndpoint { get; set; }
	}
}
