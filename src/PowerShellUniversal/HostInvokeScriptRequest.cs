/*
 * Wraps an InvokeScriptRequest, which starts as a new empty request, together with an optional
 * SecurityContextId Guid.
 */
using System;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class HostInvokeScriptRequest
    {
        [DataMember(Order = 1)] public InvokeScriptRequest Request { get; set; } = new InvokeScriptRequest();
        [DataMember(Order = 2)] public Guid? SecurityContextId { get; set; }
    }
}
