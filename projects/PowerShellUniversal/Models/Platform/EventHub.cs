using System;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// A named hub that connected clients join to receive and send events.
    /// </summary>
    [DataContract, SerializerHint("New-PSUEventHub")]
    [ModelDescription("An event hub that clients connect to for sending and receiving events.")]
    public class EventHub : IConfigurationNameModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2), SerializerHint("Name")]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 4)]
        public string Module { get; set; }

        [DataMember(Order = 5)]
        public string Command { get; set; }

        [DataMember(Order = 6)]
        public string SourceModule { get; set; }

        [DataMember(Order = 7)]
        public string SourceModuleBase { get; set; }

        /// <summary>
        /// Hubs are equal by Name, ignoring case; a null Name equals no hub.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is EventHub hub && hub.Name?.Equals(Name, StringComparison.OrdinalIgnoreCase) == true;
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }
    }

    /// <summary>
    /// One client connection to an event hub; Disconnected stays null while it is open.
    /// </summary>
    [DataContract]
    public class EventHubConnection : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string EventHub { get; set; }

        [DataMember(Order = 3)]
        public string ConnectionId { get; set; }

        /// <summary>
        /// The server node that holds the connection.
        /// </summary>
        [DataMember(Order = 4)]
        public string Computer { get; set; }

        [DataMember(Order = 5)]
        public string RemoteComputer { get; set; }

        [DataMember(Order = 6)]
        public string RemoteIpAddress { get; set; }

        [DataMember(Order = 7)]
        public string RemoteIpv6Address { get; set; }

        [DataMember(Order = 8)]
        public string RemoteUserName { get; set; }

        [DataMember(Order = 9)]
        public string RemoteDomainName { get; set; }

        [DataMember(Order = 10)]
        public string UserName { get; set; }

        [DataMember(Order = 11)]
        public string Description { get; set; }

        [DataMember(Order = 12)]
        public string Version { get; set; }

        [DataMember(Order = 13)]
        public DateTime Connected { get; set; }

        [DataMember(Order = 14)]
        public DateTime? Disconnected { get; set; }
    }
}
