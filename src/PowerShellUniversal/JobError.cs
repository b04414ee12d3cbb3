/*
 * Holds an error's Message, which is empty by default, and an optional StackTrace.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class JobError
    {
        [DataMember(Order = 1)] public string Message { get; set; } = string.Empty;
        [DataMember(Order = 2)] public string? StackTrace { get; set; }
    }
}
