/*
 * Links a connection id to a dashboard session id and a page id; all three default to empty
 * strings.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class DashboardSetSessionId
    {
        [DataMember(Order = 1)] public string ConnectionId { get; set; } = string.Empty;
        [DataMember(Order = 2)] public string SessionId { get; set; } = string.Empty;
        [DataMember(Order = 3)] public string PageId { get; set; } = string.Empty;
    }
}
