/*
 * Reports a script run's result with Success, Canceled and Running flags, an optional Error
 * message and ScriptOutput. ScriptOutput is a list of JobOutputResponse entries that starts empty.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class ExecuteScriptResponse
    {
        [DataMember(Order = 1)] public bool Success { get; set; }
        [DataMember(Order = 2)] public string? Error { get; set; }
        [DataMember(Order = 3)] public List<JobOutputResponse> ScriptOutput { get; set; } = new List<JobOutputResponse>();
        [DataMember(Order = 4)] public bool Canceled { get; set; }
        [DataMember(Order = 5)] public bool Running { get; set; }
    }
}
