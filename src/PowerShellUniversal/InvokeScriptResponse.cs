/*
 * Returns a started job's identity as a numeric JobId and an optional RunId Guid, along with a
 * ResultType and a Message. JobIdRequest's constructor uses RunId whenever it is set.
 */
using System;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class InvokeScriptResponse
    {
        [DataMember(Order = 1)] public long JobId { get; set; }
        [DataMember(Order = 2)] public ResponseType ResultType { get; set; }
        [DataMember(Order = 3)] public Guid? RunId { get; set; }
        [DataMember(Order = 4)] public string? Message { get; set; }
    }
}
