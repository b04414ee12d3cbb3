/*
 * Converts between the wire requests and JobContext. One method turns a JobContext into an
 * InvokeScriptRequest, and three overloads turn an InvokeScriptRequest, an InvokeWorkflowRequest
 * or an InvokeAiPromptRequest into a JobContext. Each method builds a fresh object with an object
 * initializer and assigns members by name with no checks, so a null argument throws
 * NullReferenceException. The two script methods mirror each other member for member, while the
 * workflow and prompt overloads copy every member their request has and set Type themselves.
 */
namespace PowerShellUniversal
{
    /// <summary>
    /// Holds no fields, so each call depends only on its argument and calls can be made in any
    /// order.
    /// </summary>
    public static class JobInvocationRequestMapper
    {
        /// <summary>
        /// Copies all 33 InvokeScriptRequest members from the context, including Type and
        /// ArchiveJobAfterCompletion; any JobContext member not listed here is not carried over. A
        /// new InvokeScriptRequest member needs a line here and in the matching ToJobContext
        /// overload, or it is lost on the way through JobContext.
        /// </summary>
        public static InvokeScriptRequest ToInvokeScriptRequest(JobContext jobContext)
        {
            return new InvokeScriptRequest()
            {
                JobParameters = jobContext.JobParameters,
                ParentJobId = jobContext.ParentJobId,
                LineNumber = jobContext.LineNumber,
                Debug = jobContext.Debug,
                Computer = jobContext.Computer,
                ErrorAction = jobContext.ErrorAction,
                Environment = jobContext.Environment,
                Notes = jobContext.Notes,
                Credential = jobContext.Credential,
                Triggered = jobContext.Triggered,
                AccessToken = jobContext.AccessToken,
                IdToken = jobContext.IdToken,
                ScriptId = jobContext.ScriptId,
                ScriptFullPath = jobContext.ScriptFullPath,
                ParameterSet = jobContext.ParameterSet,
                AdditionalParameters = jobContext.AdditionalParameters,
                TriggerName = jobContext.TriggerName,
                Delay = jobContext.Delay,
                Module = jobContext.Module,
                Command = jobContext.Command,
                RefreshToken = jobContext.RefreshToken,
                Tags = jobContext.Tags,
                DebugPreference = jobContext.DebugPreference,
                VerbosePreference = jobContext.VerbosePreference,
                InformationPreference = jobContext.InformationPreference,
                WarningPreference = jobContext.WarningPreference,
                ProgressPreference = jobContext.ProgressPreference,
                ScheduleId = jobContext.ScheduleId,
                ComputerGroup = jobContext.ComputerGroup,
                ComputerGroupInvocationType = jobContext.ComputerGroupInvocationType,
                Source = jobContext.Source,
                Type = jobContext.Type,
                ArchiveJobAfterCompletion = jobContext.ArchiveJobAfterCompletion
            };
        }
        /// <summary>
        /// Assigns the same 33 members in the opposite direction from ToInvokeScriptRequest. Type
        /// comes from the request rather than being fixed, so a request tagged JobType.Workflow
        /// yields a context tagged JobType.Workflow.
        /// </summary>
        public static JobContext ToJobContext(InvokeScriptRequest request)
        {
            return new JobContext()
            {
                JobParameters = request.JobParameters,
                ParentJobId = request.ParentJobId,
                LineNumber = request.LineNumber,
                Debug = request.Debug,
                Computer = request.Computer,
                ErrorAction = request.ErrorAction,
                Environment = request.Environment,
                Notes = request.Notes,
                Credential = request.Credential,
                Triggered = request.Triggered,
                AccessToken = request.AccessToken,
                IdToken = request.IdToken,
                ScriptId = request.ScriptId,
                ScriptFullPath = request.ScriptFullPath,
                ParameterSet = request.ParameterSet,
                AdditionalParameters = request.AdditionalParameters,
                TriggerName = request.TriggerName,
                Delay = request.Delay,
                Module = request.Module,
                Command = request.Command,
                RefreshToken = request.RefreshToken,
                Tags = request.Tags,
                DebugPreference = request.DebugPreference,
                VerbosePreference = request.VerbosePreference,
                InformationPreference = request.InformationPreference,
                WarningPreference = request.WarningPreference,
                ProgressPreference = request.ProgressPreference,
                ScheduleId = request.ScheduleId,
                ComputerGroup = request.ComputerGroup,
                ComputerGroupInvocationType = request.ComputerGroupInvocationType,
                Source = request.Source,
                Type = request.Type,
                ArchiveJobAfterCompletion = request.ArchiveJobAfterCompletion
            };
        }
        /// <summary>
        /// Copies each of InvokeWorkflowRequest's 21 members and sets Type to JobType.Workflow
        /// whatever the caller sent. ErrorAction, ScriptId, ParameterSet, Module, Command, the five
        /// stream preferences and ArchiveJobAfterCompletion are not assigned, so they keep whatever
        /// JobContext gives them on construction.
        /// </summary>
        public static JobContext ToJobContext(InvokeWorkflowRequest request)
        {
            return new JobContext()
            {
                JobParameters = request.JobParameters,
                ParentJobId = request.ParentJobId,
                LineNumber = request.LineNumber,
                Debug = request.Debug,
                Computer = request.Computer,
                Environment = request.Environment,
                Notes = request.Notes,
                Credential = request.Credential,
                Triggered = request.Triggered,
                AccessToken = request.AccessToken,
                IdToken = request.IdToken,
                ScriptFullPath = request.ScriptFullPath,
                AdditionalParameters = request.AdditionalParameters,
                TriggerName = request.TriggerName,
                Delay = request.Delay,
                RefreshToken = request.RefreshToken,
                Tags = request.Tags,
                ScheduleId = request.ScheduleId,
                ComputerGroup = request.ComputerGroup,
                ComputerGroupInvocationType = request.ComputerGroupInvocationType,
                Source = request.Source,
                Type = JobType.Workflow
            };
        }
        /// <summary>
        /// Copies each of InvokeAiPromptRequest's 13 members and sets Type to JobType.Prompt.
        /// Debug, Computer, Credential, script path, schedule, computer group settings and every
        /// preference are left unassigned, because the prompt request carries none of them.
        /// </summary>
        public static JobContext ToJobContext(InvokeAiPromptRequest request)
        {
            return new JobContext()
            {
                JobParameters = request.JobParameters,
                ParentJobId = request.ParentJobId,
                LineNumber = request.LineNumber,
                Environment = request.Environment,
                Notes = request.Notes,
                Triggered = request.Triggered,
                AccessToken = request.AccessToken,
                RefreshToken = request.RefreshToken,
                IdToken = request.IdToken,
                TriggerName = request.TriggerName,
                Delay = request.Delay,
                Tags = request.Tags,
                Source = request.Source,
                Type = JobType.Prompt
            };
        }
    }
}
