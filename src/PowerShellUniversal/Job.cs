/*
 * Job is the serializable record of a job run: timing, status, progress, output, identity, tokens,
 * scheduling and stream preferences, with DataMember Order values fixing each member's wire
 * position. Members without DataMember, such as Script, AppTokenId, JobFeedbacks, Notifications
 * and JobPipelineOutputs, are left out of that contract. Clone builds a new Job from a chosen
 * subset of fields. JobContext is a plain class with no DataContract that shares many of Job's
 * names, such as the tokens, preferences, computer group and source, but gives some of them other
 * shapes, such as Roles as a string array and ParentJobId starting at -1.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Management.Automation;
using System;

namespace PowerShellUniversal
{
    /// <summary>
    /// Order numbers run from 1 to 61 with 28 unused. A new member needs an unused number, since
    /// renumbering an existing member changes where it appears in serialized output.
    /// </summary>
    [DataContract]
    public class Job : IModel, IPermissible
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }
        [DataMember(Order = 2)]
        public DateTime CreatedTime { get; set; }
        [DataMember(Order = 3)]
        public DateTime StartTime { get; set; }
        [DataMember(Order = 4)]
        public DateTime EndTime { get; set; }
        [DataMember(Order = 5)]
        public JobStatus Status { get; set; }
        [DataMember(Order = 6)]
        public string Output { get; set; }
        /// <summary>
        /// The Script object itself is not a DataMember; only IsScriptDeleted, ScriptFullPath and
        /// ScriptCommitId go on the wire.
        /// </summary>
        public Script Script { get; set; }
        [DataMember(Order = 7)]
        public bool IsScriptDeleted { get; set; }
        [DataMember(Order = 8)]
        public string ScriptFullPath { get; set; }
        [DataMember(Order = 9)]
        public string ScriptCommitId { get; set; }
        [DataMember(Order = 10)]
        public AppToken AppToken {get;set;}
        /// <summary>
        /// Not a DataMember, so only the AppToken object at Order 10 is serialized; Clone copies
        /// AppToken but not this id.
        /// </summary>
        public long? AppTokenId {get;set;}
        [DataMember(Order = 11)]
        public Identity Identity {get;set;}
        /// <summary>
        /// References another Job, so a serialized job can carry its parent's whole record, while
        /// ParentJobId at Order 58 holds the id alone. Clone copies ParentJobId but neither this
        /// reference nor ParentLineNumber.
        /// </summary>
        [DataMember(Order = 12)]
        public Job ParentJob { get; set; }
        [DataMember(Order = 13)]
        public int ParentLineNumber { get; set; }
        [DataMember(Order = 14)]
        public bool Debug { get; set; }
        [DataMember(Order = 15)]
        public string ComputerName { get; set; }
        [DataMember(Order = 16)]
        public int Port { get; set; }
        /// <summary>
        /// Port, ProcessId, MemoryBytes and RunspaceId are serialized, but Clone leaves them at
        /// zero.
        /// </summary>
        [DataMember(Order = 17)]
        public int ProcessId { get; set; }
        [DataMember(Order = 18)]
        public long MemoryBytes { get; set;}
        [DataMember(Order = 19)]
        public int RunspaceId { get; set; }
        [DataMember(Order = 20)]
        public string Activity { get; set; }
        [DataMember(Order = 21)]
        public string CurrentOperation { get; set; }
        [DataMember(Order = 22)]
        public int PercentComplete { get; set; }
        [DataMember(Order = 23)]
        public int SecondsRemaining { get; set; }
        [DataMember(Order = 24)]
        public string StatusDescription { get; set; }
        [DataMember(Order = 25)]
        public string Environment { get; set; }
        [DataMember(Order = 26)]
        public Computer Agent { get;set; }
        [DataMember(Order = 27)]
        public Computer Computer { get; set; }
        /// <summary>
        /// Children and JobOutput are serialized collections of nested records, but Clone copies
        /// neither.
        /// </summary>
        [DataMember(Order = 29)]
        public IEnumerable<Job> Children { get; set; }
        [DataMember(Order = 30)]
        public IEnumerable<JobOutput> JobOutput { get; set; }
        [DataMember(Order = 31)]
        public IEnumerable<JobParameter> Parameters { get;set; }
        [DataMember(Order = 32)]
        public string Notes { get;set; }
        [DataMember(Order = 33)]
        public string Credential { get; set; }
        [DataMember(Order = 34)]
        public long ScheduleId { get; set; }
        [DataMember(Order = 35)]
        public bool Triggered { get; set; }
        [DataMember(Order = 36)]
        public string Trigger { get; set; }
        [DataMember(Order = 37)]
        public string AccessToken { get; set;}
        [DataMember(Order = 38)]
        public string IdToken { get; set;}
        [DataMember(Order = 39)]
        public int RetryCount { get; set; }
        /// <summary>
        /// Tags is a single string here and in JobContext, not an array.
        /// </summary>
        [DataMember(Order = 40)]
        public string Tags { get; set; }
        /// <summary>
        /// JobFeedbacks, Notifications and JobPipelineOutputs have no DataMember attribute and are
        /// absent from both the serialized contract and Clone.
        /// </summary>
        public IEnumerable<JobFeedback> JobFeedbacks { get; set;}
        [DataMember(Order = 41)]
        public string Schedule { get; set; }
        [DataMember(Order = 42)]
        public bool Archived { get; set; }
        [DataMember(Order = 43)]
        public bool Batch { get; set; }
        public IEnumerable<Notification> Notifications { get;set; }
        public IEnumerable<JobPipelineOutput> JobPipelineOutputs { get;set; }
        [DataMember(Order = 44)]
        public Guid? RunId { get;set; }
        /// <summary>
        /// Roles is one string here while JobContext.Roles is a string array, so moving roles
        /// between the two needs a join or a split.
        /// </summary>
        [DataMember(Order = 45)]
        public string Roles { get;set; }
        [DataMember(Order = 46)]
        public string RefreshToken { get; set;}
        [DataMember(Order = 47)]
        public Guid? SecurityContextId { get;set; }
        /// <summary>
        /// The six preferences are nullable, so an unset preference stays distinct from every
        /// ActionPreference value; Clone copies all six.
        /// </summary>
        [DataMember(Order = 48)]
        public ActionPreference? DebugPreference {get;set;}
        [DataMember(Order = 49)]
        public ActionPreference? VerbosePreference {get;set;}
        [DataMember(Order = 50)]
        public ActionPreference? InformationPreference {get;set;}
        [DataMember(Order = 51)]
        public ActionPreference? WarningPreference {get;set;}
        [DataMember(Order = 52)]
        public ActionPreference? ErrorPreference {get;set;}
        [DataMember(Order = 53)]
        public ActionPreference? ProgressPreference {get;set;}
        [DataMember(Order = 54)]
        public string Resource {get;set;}

        [DataMember(Order = 55)]
        public string ReadPermission { get;set; }
        [DataMember(Order = 56)]
        public string ComputerGroup { get;set; }
        [DataMember(Order = 57)]
        public ComputerGroupInvocationType ComputerGroupInvocationType {get;set;}
        [DataMember(Order = 58)]
        public long? ParentJobId {get;set;}
        [DataMember(Order = 59)]
        public JobSource Source {get;set;}
        [DataMember(Order = 60)]
        public JobType Type { get; set; }
        [DataMember(Order = 61)]
        public bool ArchiveJobAfterCompletion {get;set;}

        /// <summary>
        /// Builds a new Job by assigning fields one at a time, so the copy is shallow: Identity and
        /// Parameters point to the same instances as the source. Id is not assigned and stays 0.
        /// Script, AppTokenId, ParentJob, ParentLineNumber, the process and runspace fields,
        /// Children, JobOutput and the non-DataMember collections keep their defaults. A member
        /// added to Job is left out of clones until it is listed here.
        /// </summary>
        public Job Clone()
        {
            return new Job
            {
                CreatedTime = CreatedTime,
                StartTime = StartTime,
                EndTime = EndTime,
                Status = Status,
                Output = Output,
                IsScriptDeleted = IsScriptDeleted,
                ScriptFullPath = ScriptFullPath,
                ReadPermission = ReadPermission,
                AccessToken = AccessToken,
                Activity = Activity,
                Agent = Agent,
                AppToken = AppToken,
                Archived = Archived,
                ArchiveJobAfterCompletion = ArchiveJobAfterCompletion,
                Computer = Computer,
                ComputerName = ComputerName,
                ComputerGroup = ComputerGroup,
                ComputerGroupInvocationType = ComputerGroupInvocationType,
                Credential = Credential,
                CurrentOperation = CurrentOperation,
                Debug = Debug,
                Environment = Environment,
                Identity = Identity,
                IdToken = IdToken,
                Notes = Notes,
                PercentComplete = PercentComplete,
                RetryCount = RetryCount,
                Schedule = Schedule,
                ScheduleId = ScheduleId,
                SecondsRemaining = SecondsRemaining,
                ScriptCommitId = ScriptCommitId,
                StatusDescription = StatusDescription,
                Trigger = Trigger,
                Triggered = Triggered,
                Parameters = Parameters,
                Tags = Tags,
                RunId = RunId,
                Roles = Roles,
                RefreshToken = RefreshToken,
                Batch = Batch,
                SecurityContextId = SecurityContextId,
                DebugPreference = DebugPreference,
                VerbosePreference = VerbosePreference,
                InformationPreference = InformationPreference,
                WarningPreference = WarningPreference,
                ErrorPreference = ErrorPreference,
                ProgressPreference = ProgressPreference,
                Resource = Resource,
                ParentJobId = ParentJobId,
                Source = Source,
                Type = Type
            };
        }
    }

    /// <summary>
    /// Plain class with no DataContract whose members share many names with Job, though some differ
    /// in type, such as Roles and ParentJobId, which is long here and long? on Job.
    /// </summary>
    public class JobContext
    {
        /// <summary>
        /// Starts at -1 rather than 0 unless a caller sets it; Job.ParentJobId is nullable instead.
        /// </summary>
        public long ParentJobId { get; set; } = -1;

        public int LineNumber { get; set; }
        public bool Debug { get; set; }
        public string Computer { get; set; }
        public ActionPreference? ErrorAction { get; set; }
        public string Environment { get; set; }
        /// <summary>
        /// JobParameters and AdditionalParameters start as empty collections, so callers can add
        /// entries without creating them first; they become null only if a caller assigns null.
        /// </summary>
        public List<JobParameter> JobParameters { get; set; } = new List<JobParameter>();
        public string Notes { get; set; }
        public string Resource { get; set; }
        public string Credential { get; set; }
        public bool Triggered { get; set; }
        public string[] Roles { get; set; }
        public string UserName { get; set; }
        public string AccessToken { get; set; }
        public string IdToken { get; set; }
        public long ScriptId { get; set; }
        public string ScriptFullPath { get; set; }
        public string ParameterSet { get;set; }
        public string TriggerName { get; set; }
        public int Delay { get; set; }
        public string Module { get; set; }
        public string Command { get; set; }
        public Dictionary<string, string> AdditionalParameters { get; set; } = new Dictionary<string,string>();
        public string RefreshToken { get; set; }
        /// <summary>
        /// Both the id and the SecurityContext object are kept here, while Job keeps only
        /// SecurityContextId.
        /// </summary>
        public Guid? SecurityContextId { get; set; }
        public SecurityContext SecurityContext { get; set; }
        public string Tags { get; set; }

        public ActionPreference? DebugPreference {get;set;}
        public ActionPreference? VerbosePreference {get;set;}
        public ActionPreference? InformationPreference {get;set;}
        public ActionPreference? WarningPreference {get;set;}
        public ActionPreference? ProgressPreference {get;set;}
        public long ScheduleId { get; set; }
        public string ComputerGroup {get;set;}
        public ComputerGroupInvocationType ComputerGroupInvocationType {get;set;}
        public JobSource Source {get;set;}
        public JobType Type { get; set; }
        public bool ArchiveJobAfterCompletion {get;set;}
    }
}
