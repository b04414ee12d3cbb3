/*
 * Holds the outcome of an endpoint run: result text in Data, tagged by Type, plus error detail.
 * NonTerminatingErrors starts as an empty list, and ExtendedErrorStackTrace is the only member
 * that may be null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class DashboardExecuteEndpointResponse
    {
        [DataMember(Order = 1)] public string Data { get; set; } = string.Empty;
        [DataMember(Order = 2)] public ExecutionResultType Type { get; set; }
        [DataMember(Order = 3)] public string ExtendedErrorMessage { get; set; } = string.Empty;
        [DataMember(Order = 4)] public List<string> NonTerminatingErrors { get; set; } = new List<string>();
        [DataMember(Order = 5)] public string? ExtendedErrorStackTrace { get; set; }
    }
}
