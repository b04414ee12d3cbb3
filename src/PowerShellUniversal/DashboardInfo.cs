/*
 * Describes a dashboard session's context: session and page ids, roles, app token, API URL,
 * claims, query string pairs and security context. When built with new, every member is non-null,
 * including a fresh ClaimsPrincipal and SecurityContext.
 */
using PowerShellUniversal.Security;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class DashboardInfo
    {
        [DataMember(Order = 1)] public string SessionId { get; set; } = string.Empty;
        [DataMember(Order = 2)] public List<string> Roles { get; set; } = new List<string>();
        [DataMember(Order = 3)] public string AppToken { get; set; } = string.Empty;
        [DataMember(Order = 4)] public string ApiUrl { get; set; } = string.Empty;
        [DataMember(Order = 5)] public ClaimsPrincipal ClaimsPrincipal { get; set; } = new ClaimsPrincipal();
        [DataMember(Order = 6)] public string PageId { get; set; } = string.Empty;
        [DataMember(Order = 7)] public List<KeyValue> QueryString { get; set; } = new List<KeyValue>();
        [DataMember(Order = 8)] public SecurityContext SecurityContext { get; set; } = new SecurityContext();
    }
}
