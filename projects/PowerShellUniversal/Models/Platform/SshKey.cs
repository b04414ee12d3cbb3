using System;
using System.Runtime.Serialization;

namespace PowerShellUniversal.Models
{
    /// <summary>
    /// An SSH key pair used for git operations. PrivateKey is stored encrypted.
    /// </summary>
    [DataContract]
    public class SshKey : INameModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string PublicKey { get; set; }

        /// <summary>
        /// Not sent to clients.
        /// </summary>
        public string PrivateKey { get; set; }

        [DataMember(Order = 4)]
        public DateTime Timestamp { get; set; }
    }
}
