using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// The response an API endpoint produced: status, body or raw data or a file to send, content
    /// type, and headers and cookies to set.
    /// </summary>
    [DataContract]
    public class ApiResponse
    {
        [DataMember(Order = 1)]
        public int StatusCode { get; set; }

        [DataMember(Order = 2)]
        public string Body { get; set; }

        [DataMember(Order = 3)]
        public byte[] Data { get; set; }

        [DataMember(Order = 4)]
        public string ContentType { get; set; }

        [DataMember(Order = 5)]
        public ApiFile File { get; set; }

        [DataMember(Order = 6)]
        public List<KeyValue> Headers { get; set; } = new List<KeyValue>();

        [DataMember(Order = 7)]
        public List<KeyValue> Cookies { get; set; } = new List<KeyValue>();
    }

    /// <summary>
    /// A file on the local disk to send as the response body.
    /// </summary>
    [DataContract]
    public class ApiFile
    {
        [DataMember(Order = 1)]
        public string FileName { get; set; }

        [DataMember(Order = 2)]
        public string ContentType { get; set; }
    }
}
