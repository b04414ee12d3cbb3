using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// One call of an API endpoint as handed to the process that runs it. Id names the endpoint;
    /// Parameters are the bound URL, query and body parameters, Variables extra variables for the
    /// script. ClaimsPrincipal carries the caller as JSON.
    /// </summary>
    [DataContract]
    public class ApiRequest
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string Url { get; set; }

        [DataMember(Order = 3)]
        public string Method { get; set; }

        [DataMember(Order = 4)]
        public List<KeyValue> Headers { get; set; } = new List<KeyValue>();

        [DataMember(Order = 5)]
        public List<KeyValue> Cookies { get; set; } = new List<KeyValue>();

        [DataMember(Order = 6)]
        public byte[] Data { get; set; }

        [DataMember(Order = 7)]
        public string ContentType { get; set; }

        [DataMember(Order = 8)]
        public List<KeyValue> Parameters { get; set; } = new List<KeyValue>();

        [DataMember(Order = 9)]
        public List<KeyValue> Variables { get; set; } = new List<KeyValue>();

        [DataMember(Order = 10)]
        public string ClaimsPrincipal { get; set; }

        /// <summary>
        /// 1 turns script errors into a 400 response.
        /// </summary>
        [DataMember(Order = 11)]
        public int ErrorAction { get; set; }
    }
}
