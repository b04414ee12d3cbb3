/*
 * Carries the feedback Response text, which is empty by default, and a Cancel flag that defaults
 * to false.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class JobFeedbackResponse
    {
        [DataMember(Order = 1)] public string Response { get; set; } = string.Empty;
        [DataMember(Order = 2)] public bool Cancel { get; set; }
    }
}
