/*
 * Describes a request to invoke a script job. It says what to run (ScriptId, ScriptFullPath,
 * Module and Command, ParameterSet) and with which inputs (JobParameters, AdditionalParameters).
 * It also says where to run (Computer, ComputerGroup and its invocation type), under which tokens
 * and credential, and with which stream preferences, schedule, source, type and archive flag.
 * JobInvocationRequestMapper converts it to and from JobContext member for member, so these 33
 * members and that mapper must change together.
 */
using System.Collections.Generic;
using System.Management.Automation;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class InvokeScriptRequest
    {
        [DataMember(Order = 1)] public List<JobParameter> JobParameters { get; set; } = new List<JobParameter>();
        /// <summary>
        /// ParentJobId starts at -1 when built with new, and the mapper passes whatever value is
        /// set through unchanged.
        /// </summary>
        [DataMember(Order = 2)] public long ParentJobId { get; set; } = -1;
        [DataMember(Order = 3)] public int LineNumber { get; set; }
        [DataMember(Order = 4)] public bool Debug { get; set; }
        [DataMember(Order = 5)] public string? Computer { get; set; }
        /// <summary>
        /// The stream preferences are nullable, so an absent preference stays distinct from
        /// SilentlyContinue, the enum's zero value, unlike in ExecuteScriptRequest.
        /// </summary>
        [DataMember(Order = 6)] public ActionPreference? ErrorAction { get; set; }
        [DataMember(Order = 7)] public string? Environment { get; set; }
        [DataMember(Order = 8)] public string? Notes { get; set; }
        [DataMember(Order = 9)] public string? Credential { get; set; }
        [DataMember(Order = 10)] public bool Triggered { get; set; }
        [DataMember(Order = 11)] public string? AccessToken { get; set; }
        [DataMember(Order = 12)] public string? IdToken { get; set; }
        [DataMember(Order = 13)] public long ScriptId { get; set; }
        [DataMember(Order = 14)] public string? ScriptFullPath { get; set; }
        [DataMember(Order = 15)] public string? ParameterSet { get; set; }
        [DataMember(Order = 16)] public Dictionary<string, string> AdditionalParameters { get; set; } = new Dictionary<string, string>();
        [DataMember(Order = 17)] public string? TriggerName { get; set; }
        [DataMember(Order = 18)] public int Delay { get; set; }
        [DataMember(Order = 19)] public string? Module { get; set; }
        [DataMember(Order = 20)] public string? Command { get; set; }
        [DataMember(Order = 21)] public string? RefreshToken { get; set; }
        [DataMember(Order = 22)] public string? Tags { get; set; }
        [DataMember(Order = 23)] public ActionPreference? DebugPreference { get; set; }
        [DataMember(Order = 24)] public ActionPreference? VerbosePreference { get; set; }
        [DataMember(Order = 25)] public ActionPreference? InformationPreference { get; set; }
        [DataMember(Order = 26)] public ActionPreference? WarningPreference { get; set; }
        [DataMember(Order = 27)] public ActionPreference? ProgressPreference { get; set; }
        [DataMember(Order = 28)] public long ScheduleId { get; set; }
        [DataMember(Order = 29)] public string? ComputerGroup { get; set; }
        [DataMember(Order = 30)] public ComputerGroupInvocationType ComputerGroupInvocationType { get; set; }
        [DataMember(Order = 31)] public JobSource Source { get; set; }
        [DataMember(Order = 32)] public JobType Type { get; set; }
        [DataMember(Order = 33)] public bool ArchiveJobAfterCompletion { get; set; }
    }
}
