/*
 * Pairs a request id with a State string, and both default to empty strings rather than null.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class DashboardRequestStateResponse
    {
        [DataMember(Order = 1)] public string RequestId { get; set; } = string.Empty;
        [DataMember(Order = 2)] public string State { get; set; } = string.Empty;
    }
}
