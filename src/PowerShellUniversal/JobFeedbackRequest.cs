/*
 * Carries a feedback Message, which is empty by default, and a Secure flag that defaults to false.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class JobFeedbackRequest
    {
        [DataMember(Order = 1)] public string Message { get; set; } = string.Empty;
        [DataMember(Order = 2)] public bool Secure { get; set; }
    }
}
