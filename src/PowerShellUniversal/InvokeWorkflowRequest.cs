/*
 * Describes a request to start a workflow job with the same invocation details as a script
 * request. It has no stream preferences, ScriptId, module, command, parameter set, job type or
 * archive flag. JobInvocationRequestMapper copies each of its members into a JobContext and sets
 * the type to JobType.Workflow.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class InvokeWorkflowRequest
    {
        [DataMember(Order = 1)] public List<JobParameter> JobParameters { get; set; } = new List<JobParameter>();
        /// <summary>
        /// ParentJobId starts at -1 when built with new, matching InvokeScriptRequest and
        /// InvokeAiPromptRequest.
        /// </summary>
        [DataMember(Order = 2)] public long ParentJobId { get; set; } = -1;
        [DataMember(Order = 3)] public int LineNumber { get; set; }
        [DataMember(Order = 4)] public bool Debug { get; set; }
        [DataMember(Order = 5)] public string? Computer { get; set; }
        [DataMember(Order = 6)] public string? Environment { get; set; }
        [DataMember(Order = 7)] public string? Notes { get; set; }
        [DataMember(Order = 8)] public string? Credential { get; set; }
        [DataMember(Order = 9)] public bool Triggered { get; set; }
        [DataMember(Order = 10)] public string? AccessToken { get; set; }
        [DataMember(Order = 11)] public string? IdToken { get; set; }
        [DataMember(Order = 12)] public string? ScriptFullPath { get; set; }
        [DataMember(Order = 13)] public Dictionary<string, string> AdditionalParameters { get; set; } = new Dictionary<string, string>();
        [DataMember(Order = 14)] public string? TriggerName { get; set; }
        [DataMember(Order = 15)] public int Delay { get; set; }
        [DataMember(Order = 16)] public string? RefreshToken { get; set; }
        [DataMember(Order = 17)] public string? Tags { get; set; }
        [DataMember(Order = 18)] public long ScheduleId { get; set; }
        [DataMember(Order = 19)] public string? ComputerGroup { get; set; }
        /// <summary>
        /// ComputerGroupInvocationType and Source are non-nullable enums, so when unset they take
        /// their zero values.
        /// </summary>
        [DataMember(Order = 20)] public ComputerGroupInvocationType ComputerGroupInvocationType { get; set; }
        [DataMember(Order = 21)] public JobSource Source { get; set; }
    }
}
