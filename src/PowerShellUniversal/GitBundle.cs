/*
 * Stores a Git bundle as bytes with its timestamp; JsonIgnore keeps the bytes out of Newtonsoft
 * JSON while the data contract still carries them.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace PowerShellUniversal
{
    [DataContract]
    public class GitBundle : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        [JsonIgnore]
        public byte[] Bundle { get; set; }

        [DataMember(Order = 3)]
        public DateTime BundleTimestamp { get; set; }
    }
}
