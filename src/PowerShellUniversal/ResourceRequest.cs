/*
 * The message that resource clients send: an Id, a JSON Body, the resource type name and the
 * request kind, serialized in order 0 to 3.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class ResourceRequest
    {
        [DataMember(Order = 0)]
        public long Id { get; set; }

        [DataMember(Order = 1)]
        public string Body { get; set; }

        [DataMember(Order = 2)]
        public string ResourceType { get; set; }

        [DataMember(Order = 3)]
        public RequestType RequestType { get; set; }
    }
}
