/*
 * A stored record of one user connection: user name, connection id, source, user agent, computer
 * name, IP address and connect time.
 */
using System;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class UserSession : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string UserName { get; set; }

        [DataMember(Order = 3)]
        public string ConnectionId { get; set; }

        [DataMember(Order = 4)]
        public string Source { get; set; }

        [DataMember(Order = 5)]
        public string UserAgent { get; set; }

        [DataMember(Order = 6)]
        public DateTime ConnectedTime { get; set; }

        /// <summary>
        /// This is nullable, so a session can be stored without a disconnect time.
        /// </summary>
        [DataMember(Order = 7)]
        public DateTime? DisconnectedTime { get; set; }

        [DataMember(Order = 8)]
        public string ComputerName { get; set; }

        [DataMember(Order = 9)]
        public string IpAddress { get; set; }
    }
}
