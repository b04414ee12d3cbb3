/*
 * Serializable feedback record linked to an Identity and a Job, with Data, Message, a Complete
 * flag and a Secure flag, each placed on the wire by DataMember Order.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class JobFeedback : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get;set; }
        [DataMember(Order = 2)]
        public string Data { get; set; }
        [DataMember(Order = 3)]
        public string Message { get; set; }
        [DataMember(Order = 4)]
        public bool Complete { get; set; }
        [DataMember(Order = 5)]
        public Identity Identity { get;set; }
        [DataMember(Order = 6)]
        public Job Job { get;set; }
        [DataMember(Order = 7)]
        public bool Secure { get;set; }

    }
}
