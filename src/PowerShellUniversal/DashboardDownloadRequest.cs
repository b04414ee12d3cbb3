/*
 * Names a download by session ID and item ID in a data contract; both strings start empty rather
 * than null.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class DashboardDownloadRequest
    {
        [DataMember( Order = 1)]
        public string SessionId { get; set; } = string.Empty;

        [DataMember(Order = 2)]
        public string Id { get; set; } = string.Empty;
    }
}
