/*
 * Describes a request to run an AI prompt as a job: parameters, parent job, environment, notes,
 * tokens, trigger details, delay, tags and source. JobInvocationRequestMapper turns it into a
 * JobContext of type JobType.Prompt and copies each of its thirteen members.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class InvokeAiPromptRequest
    {
        [DataMember(Order = 1)] public List<JobParameter> JobParameters { get; set; } = new List<JobParameter>();
        /// <summary>
        /// ParentJobId starts at -1 when the request is built with new, so zero is not the default
        /// here.
        /// </summary>
        [DataMember(Order = 2)] public long ParentJobId { get; set; } = -1;
        [DataMember(Order = 3)] public int LineNumber { get; set; }
        [DataMember(Order = 4)] public string? Environment { get; set; }
        [DataMember(Order = 5)] public string? Notes { get; set; }
        [DataMember(Order = 6)] public bool Triggered { get; set; }
        [DataMember(Order = 7)] public string? AccessToken { get; set; }
        [DataMember(Order = 8)] public string? RefreshToken { get; set; }
        [DataMember(Order = 9)] public string? IdToken { get; set; }
        [DataMember(Order = 10)] public string? TriggerName { get; set; }
        [DataMember(Order = 11)] public int Delay { get; set; }
        [DataMember(Order = 12)] public string? Tags { get; set; }
        [DataMember(Order = 13)] public JobSource Source { get; set; }
    }
}
