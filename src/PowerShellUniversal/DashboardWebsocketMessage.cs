/*
 * Wraps a websocket payload as a MessageType tag, the sending ClientId and a Data string, and any
 * of the three may be null.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class DashboardWebsocketMessage
    {
        [DataMember(Order = 1)] public string? MessageType { get; set; }
        [DataMember(Order = 2)] public string? ClientId { get; set; }
        [DataMember(Order = 3)] public string? Data { get; set; }
    }
}
