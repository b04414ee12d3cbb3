/*
 * Serializable stream entry holding an output type, data text and a timestamp, each placed on the
 * wire by DataMember Order.
 */
using System;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class JobStreamOutput
    {
        [DataMember(Order = 1)]
        public JobOutputType Type { get; set; }
        [DataMember(Order = 2)]
        public string Data { get; set; }
        [DataMember(Order = 3)]
        public DateTime Timestamp {get;set; }

    }
}
