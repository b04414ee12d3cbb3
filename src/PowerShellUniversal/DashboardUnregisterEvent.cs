/*
 * Carries an event id and a connection id as a data contract that serializes its members in a
 * fixed order.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class DashboardUnregisterEvent
    {
        [DataMember(Order = 1)]
        public string EventId { get; set; }
        [DataMember(Order = 2)]
        public string ConnectionId { get; set; }
    }
}
