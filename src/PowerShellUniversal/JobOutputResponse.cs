/*
 * Holds one piece of job output as a Type tag and a Data string, and both may be null.
 */
using System;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class JobOutputResponse
    {
        [DataMember(Order = 1)] public string? Type { get; set; }
        [DataMember(Order = 2)] public string? Data { get; set; }
    }
}
