/*
 * Describes a script run request. It holds typed parameters, a parent id, an API token and URL,
 * the target computer and working directory, environment and variables, an optional module and
 * command, roles and a security context, plus a PowerShell ActionPreference for each output
 * stream.
 */
using System.Collections.Generic;
using System.Management.Automation;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class ExecuteScriptRequest
    {
        [DataMember(Order = 1)] public List<JobParameterRequest> Parameters { get; set; } = new List<JobParameterRequest>();
        [DataMember(Order = 2)] public long ParentId { get; set; }
        [DataMember(Order = 3)] public string? AppToken { get; set; }
        [DataMember(Order = 4)] public string? ApiUrl { get; set; }
        [DataMember(Order = 5)] public bool Debug { get; set; }
        [DataMember(Order = 6)] public int Port { get; set; }
        /// <summary>
        /// ActionPreference is a non-nullable enum here. Any of the seven preference members left
        /// unset therefore arrives as its zero value, SilentlyContinue, rather than as "not given";
        /// InvokeScriptRequest uses nullable preferences instead.
        /// </summary>
        [DataMember(Order = 7)] public ActionPreference ErrorAction { get; set; }
        [DataMember(Order = 8)] public string? ComputerName { get; set; }
        [DataMember(Order = 9)] public bool Verbose { get; set; }
        [DataMember(Order = 10)] public EnvironmentConfig? Environment { get; set; }
        [DataMember(Order = 11)] public List<Variable> Variables { get; set; } = new List<Variable>();
        [DataMember(Order = 12)] public bool DiscardPipeline { get; set; }
        [DataMember(Order = 13)] public ActionPreference InfoAction { get; set; }
        [DataMember(Order = 14)] public string? WorkingDirectory { get; set; }
        [DataMember(Order = 15)] public string? Module { get; set; }
        [DataMember(Order = 16)] public string? Command { get; set; }
        /// <summary>
        /// Roles is a nullable array, unlike the list members that start empty, so readers must
        /// handle null.
        /// </summary>
        [DataMember(Order = 17)] public string[]? Roles { get; set; }
        [DataMember(Order = 18)] public SecurityContext? SecurityContext { get; set; }
        [DataMember(Order = 19)] public ActionPreference DebugAction { get; set; }
        [DataMember(Order = 20)] public ActionPreference InformationAction { get; set; }
        [DataMember(Order = 21)] public ActionPreference WarningAction { get; set; }
        [DataMember(Order = 22)] public ActionPreference VerboseAction { get; set; }
        [DataMember(Order = 23)] public ActionPreference ProgressAction { get; set; }
        [DataMember(Order = 24)] public string? SecurityContextId { get; set; }
    }
}
