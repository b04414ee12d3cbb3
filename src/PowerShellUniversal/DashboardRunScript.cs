/*
 * Names an endpoint to run by EndpointId and passes its Parameters as key-value pairs; the list
 * starts empty.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class DashboardRunScript
    {
        [DataMember(Order = 1)] public string EndpointId { get; set; } = string.Empty;
        [DataMember(Order = 2)] public List<KeyValue> Parameters { get; set; } = new List<KeyValue>();
    }
}
