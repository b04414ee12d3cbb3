/*
 * Data-contract model for a runspace tied to a process by ProcessId, with its ids and name, and
 * with availability and state stored as strings.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class ChildRunspace : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public long RunspaceId { get; set; }

        [DataMember(Order = 3)]
        public string Availability { get; set; }

        [DataMember(Order = 4)]
        public string State { get; set; }

        [DataMember(Order = 5)]
        public long ProcessId { get; set; }

        [DataMember(Order = 6)]
        public string Name { get; set; }
    }
}
