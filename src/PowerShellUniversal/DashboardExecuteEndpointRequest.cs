/*
 * Carries a dashboard endpoint call from one side of a serialized contract to the other.
 * DashboardExecuteEndpointRequest bundles the endpoint id, the event target, the user identity,
 * the request data and an optional PsuItem. PsuItem holds that item's identifiers and its event
 * payload. Every member has an explicit DataMember Order, and changing one changes the contract
 * the other side reads.
 */
using Newtonsoft.Json;
using PowerShellUniversal.Security;
using System.Collections.Generic;
using System.Runtime.Serialization;
namespace PowerShellUniversal
{
    [DataContract]
    public class DashboardExecuteEndpointRequest
    {
        [DataMember(Order = 1)]public string? EndpointId { get; set; }
        [DataMember(Order = 2)]public string? EventUrl { get; set; }
        [DataMember(Order = 3)]   public string? EventMethod { get; set; }
        [DataMember(Order = 4)]  public string? Location { get; set; }
        [DataMember(Order = 5)] public string? UserName { get; set; }
        /// <summary>
        /// When the request is built with new, the list members start empty, so a caller can add to
        /// them without a null check. Only the string? members, ClaimsPrincipal and Item are
        /// declared nullable.
        /// </summary>
        [DataMember(Order = 6)] public List<KeyValue> Variables { get; set; } = new List<KeyValue>();
        [DataMember(Order = 7)] public List<string> Roles { get; set; } = new List<string>();
        [DataMember(Order = 8)]  public string? Content { get; set; }
        [DataMember(Order = 9)]  public List<KeyValue> Headers { get; set; } = new List<KeyValue>();
        [DataMember(Order = 10)] public List<KeyValue> Cookies { get; set; } = new List<KeyValue>();
        [DataMember(Order = 11)] public ClaimsPrincipal? ClaimsPrincipal { get; set; }
        [DataMember(Order = 12)] public List<KeyValueUpload> Uploads { get; set; } = new List<KeyValueUpload>();
        [DataMember(Order = 13)] public string? PageId { get; set; }
        [DataMember(Order = 14)] public string? SessionId { get; set; }
        [DataMember(Order = 15)] public List<KeyValue> Query { get; set; } = new List<KeyValue>();
        [DataMember(Order = 16)] public PsuItem? Item { get; set; }
    }

    [DataContract]
    public class PsuItem
    {
        /// <summary>
        /// Every PsuItem member except EventData defaults to an empty string rather than null.
        /// </summary>
        [DataMember(Order = 1)] public string Id { get; set; } = string.Empty;
        [DataMember(Order = 2)] public string Type { get; set; } = string.Empty;
        [DataMember(Order = 3)] public string EventId { get; set; } = string.Empty;
        [DataMember(Order = 4)] public string EventName { get; set; } = string.Empty;
        [DataMember(Order = 5)] public string? EventData { get; set; }
        [DataMember(Order = 6)] public string Location { get; set; } = string.Empty;
    }
}
