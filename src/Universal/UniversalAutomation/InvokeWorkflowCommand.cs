/*
 * Starts a workflow as a job and then either writes the job record or waits for the job to finish.
 * The workflow is resolved from a piped object, an Id or a Name. The -Parameters hashtable is
 * checked against the workflow's declared parameters and turned into strings, and the parent job,
 * schedule and source are read from session variables. When no remote connection is requested and
 * the session holds a service provider, the in-process job invoker is used; otherwise the request
 * goes over gRPC. With -Wait, a Wait-PSUJob command line is built that forwards the connection
 * parameters the caller bound.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Security;
using UniversalDashboard;
using System.Linq;
using PowerShellUniversal;
using PowerShellUniversal.Models;
using PowerShellUniversal.Models.Workflows;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;

namespace UniversalAutomation
{
    [Cmdlet(VerbsLifecycle.Invoke, "PSUWorkflow", DefaultParameterSetName = "Name")]
    public class InvokeWorkflowCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "Workflow")]
        public Workflow Workflow { get; set; }

        [Parameter(Mandatory = true, Position = 0, ParameterSetName = "Id")]
        public long Id { get; set; }

        [Parameter(Mandatory = true, Position = 0, ParameterSetName = "Name")]
        public string Name { get; set; }

        [Parameter()]
        public SwitchParameter WaitForDebugger { get; set; }

        [Parameter()]
        [Alias("PowerShellVersion")]
        public string Environment { get; set; }

        [Parameter()]
        public string Notes { get; set; }

        [Parameter()]
        public Variable Credential { get; set; }

        [Parameter()]
        public SwitchParameter Wait { get; set; }

        [Parameter()]
        [Alias("ComputerGroup")]
        public string Queue { get; set; }

        /// <summary>
        /// Read only together with -Wait, and only when above zero; it is forwarded as -Timeout.
        /// </summary>
        [Parameter()]
        public int WaitTimeout { get; set; }

        /// <summary>
        /// Keys must name declared workflow parameters, compared ignoring case, and values are
        /// converted to strings by BuildAdditionalParameters.
        /// </summary>
        [Parameter()]
        public Hashtable Parameters { get; set; }

        [Parameter()]
        public Tag[] Tags { get; set; }

        [Parameter()]
        public SwitchParameter Silent { get; set; }

        /// <summary>
        /// Runs once per piped Workflow, or once for -Id or -Name. The middleware check comes
        /// first, so a rejected call fails before any service is resolved or any job is started.
        /// </summary>
        protected override void ProcessRecord()
        {
            if (!MiddlewareScriptParameters.CanCreateJobs(GetVariableValue("__PSUMiddlewareRunning")))
            {
                throw new InvalidOperationException("Job middleware cannot start jobs.");
            }
            var workflowService = ResolveService<IModelService<Workflow>>();
            var jobs = ResolveService<IJobDataService>();
            // The resolved server copy replaces the Workflow property, so the job requests below
            // use its Name.
            this.Workflow = ResolveWorkflow(workflowService);
            var parameters = BuildAdditionalParameters(this.Workflow);
            var parentJobId = GetParentJobId();
            var scheduleId = GetScheduleId();
            // A session variable that is missing or not a JobSource falls back to Automatic.
            var jobSource = GetVariableValue(Constants.JobSourceVariable) as JobSource? ?? JobSource.Automatic;
            // Tag names are joined by commas, so tags a and b become a,b. Without -Tags the value
            // stays null.
            var tags = this.Tags == null ? null : string.Join(",", this.Tags.Select(tag => tag.Name));

            InvokeScriptResponse? result;
            // Both branches send the same fields; only the transport differs. LineNumber is the
            // script line the cmdlet was called from.
            if (TryGetInProcessService<IJobInvokerService>(out var localInvoker))
            {
                result = localInvoker.InvokeWorkflow(new JobContext
                {
                    ScriptFullPath = this.Workflow.Name,
                    AdditionalParameters = parameters,
                    ParentJobId = parentJobId,
                    Debug = WaitForDebugger.IsPresent,
                    LineNumber = MyInvocation.ScriptLineNumber,
                    Environment = Environment,
                    Notes = Notes,
                    Credential = Credential?.Name,
                    Computer = Queue,
                    ScheduleId = scheduleId,
                    Tags = tags,
                    Source = jobSource
                }).ToResult();
            }
            else
            {
                var invoker = GetService<IJobInvokerServiceGrpc>();
                result = invoker.InvokeWorkflow(new InvokeWorkflowRequest
                {
                    ScriptFullPath = this.Workflow.Name,
                    AdditionalParameters = parameters,
                    ParentJobId = parentJobId,
                    Debug = WaitForDebugger.IsPresent,
                    LineNumber = MyInvocation.ScriptLineNumber,
                    Environment = Environment,
                    Notes = Notes,
                    Credential = Credential?.Name,
                    Computer = Queue,
                    ScheduleId = scheduleId,
                    Tags = tags,
                    Source = jobSource
                }).ToResult();
            }
            // A result that is not Success throws. TrimEnd drops the trailing space left by an
            // empty Message, giving for example "Failed to execute workflow. X".
            if (result.ResultType != ResponseType.Success)
            {
                throw new Exception($"Failed to execute workflow. {result.ResultType} {result.Message}".TrimEnd());
            }

            // A positive JobId takes precedence over RunId. If neither is set, the request keeps
            // its defaults.
            var jobRequest = new JobIdRequest();
            if (result.JobId > 0)
            {
                jobRequest.Id = result.JobId;
            }
            else if (result.RunId.HasValue)
            {
                jobRequest.RunId = result.RunId.Value;
            }

            // Only parameters the caller actually bound are forwarded to Wait-PSUJob.
            // UseDefaultCredentials, ComputerName, AppToken, TrustCertificate and Integrated are
            // not declared in this class, so they come from the base class.
            if (Wait)
            {
                var parameterSuffix = string.Empty;

                // For example, a WaitTimeout of 30 adds " -Timeout 30".
                if (WaitTimeout > 0)
                {
                    parameterSuffix = $" -Timeout {WaitTimeout}";
                }
                if (MyInvocation.BoundParameters.ContainsKey(nameof(UseDefaultCredentials)))
                {
                    parameterSuffix += $" -{nameof(UseDefaultCredentials)}";
                } 
                if (MyInvocation.BoundParameters.ContainsKey("ComputerName"))
                {
                    // The value is quoted, so a URL or token containing spaces or quotes stays a
                    // single argument of the built script.
                    parameterSuffix += $" -ComputerName {QuoteArgument(ComputerName)}";
                } 
                if (MyInvocation.BoundParameters.ContainsKey(nameof(AppToken)))
                {
                    parameterSuffix += $" -{nameof(AppToken)} {QuoteArgument(AppToken)}";
                }
                if (MyInvocation.BoundParameters.ContainsKey(nameof(TrustCertificate)))
                {
                    parameterSuffix += $" -{nameof(TrustCertificate)}";
                }
                if (MyInvocation.BoundParameters.ContainsKey(nameof(Silent)))
                {
                    parameterSuffix += $" -{nameof(Silent)}";
                }

                if (MyInvocation.BoundParameters.ContainsKey(nameof(Integrated)))
                {
                    parameterSuffix += $" -{nameof(Integrated)}";
                }
                // A positive JobId waits by id. Otherwise a RunId waits by -JobRunId in single
                // quotes, and with neither the command falls back to -JobId with whatever JobId
                // holds.
                if (result.JobId > 0)
                {
                    WriteObject(InvokeCommand.InvokeScript($"Wait-PSUJob -JobId {result.JobId}{parameterSuffix}"), true);
                }
                else if (result.RunId.HasValue)
                {
                    WriteObject(InvokeCommand.InvokeScript($"Wait-PSUJob -JobRunId '{result.RunId.Value}'{parameterSuffix}"), true);
                }
                else
                {
                    WriteObject(InvokeCommand.InvokeScript($"Wait-PSUJob -JobId {result.JobId}{parameterSuffix}"), true);
                }
            }
            else
            {
                // Without -Wait, the job record is fetched through the job data service and
                // written once.
                WriteObject(jobs.GetJob(jobRequest).ToResult());
            }
        }

        /// <summary>
        /// Wraps a value in single quotes after escaping, so it's becomes 'it''s' and null becomes
        /// ''.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "'" + CodeGeneration.EscapeSingleQuotedStringContent(value ?? string.Empty) + "'";
        }

        /// <summary>
        /// With Id the workflow is fetched directly, and with Name the first case-insensitive name
        /// match is taken. A piped workflow is looked up by its Id when that is nonzero and by its
        /// name otherwise, or when the Id lookup finds nothing.
        /// </summary>
        private Workflow ResolveWorkflow(IModelService<Workflow> workflowService)
        {
            Workflow workflow = null;
            if (this.ParameterSetName == "Id")
            {
                workflow = workflowService.Get(this.Id).ToResult();
            }
            else if (this.ParameterSetName == "Name")
            {
                workflow = workflowService.GetAll().ToResult().FirstOrDefault(model => model.Name.EqualsIgnoreCase(this.Name));
            }
            else if (Workflow != null)
            {
                if (Workflow.Id != 0)
                {
                    workflow = workflowService.Get(Workflow.Id).ToResult();
                }
                if (workflow == null)
                {
                    workflow = workflowService.GetAll().ToResult().FirstOrDefault(model => model.Name.EqualsIgnoreCase(Workflow.Name));
                }
            }

            if (workflow == null)
            {
                // At this point this.Workflow is still the piped object, since the resolved one is
                // assigned only after this method returns.
                throw new Exception("Unknown workflow: " + (this.Name ?? this.Workflow?.Name ?? this.Id.ToString()));
            }

            return workflow;
        }

        /// <summary>
        /// Prefers the in-process service and otherwise falls back to the GrpcCommand service
        /// lookup.
        /// </summary>
        private T ResolveService<T>() where T : class
        {
            if (TryGetInProcessService<T>(out var service))
            {
                return service;
            }

            return GetService<T>();
        }

        /// <summary>
        /// Returns false when any remote connection parameter is set, when PSUURL is a non-empty
        /// string, or when the ServiceProvider variable is not an IServiceProvider. Otherwise it
        /// returns whether the provider has a registration for T.
        /// </summary>
        private bool TryGetInProcessService<T>(out T service) where T : class
        {
            service = null;
            if (AppToken.IsNotNullOrEmpty() || ComputerName.IsNotNullOrEmpty() || UseDefaultCredentials || Integrated)
            {
                return false;
            }

            if (SessionState.PSVariable.GetValue("PSUURL") is string url && url.IsNotNullOrEmpty())
            {
                return false;
            }

            if (!(GetVariableValue("ServiceProvider") is IServiceProvider services))
            {
                return false;
            }

            service = services.GetService(typeof(T)) as T;
            return service != null;
        }

        /// <summary>
        /// Returns an empty case-insensitive dictionary when -Parameters is null. A key that
        /// matches no workflow parameter throws and lists the valid names; for example, Size
        /// against Name and Count gives "Unknown parameter Size. Parameters for this workflow are
        /// Name,Count".
        /// </summary>
        private Dictionary<string, string> BuildAdditionalParameters(Workflow workflow)
        {
            var workflowParameters = workflow.WorkflowParameters ?? new List<WorkflowParameter>();
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (Parameters == null)
            {
                return parameters;
            }
            else
            {
                // A hashtable key that is not a string fails this cast.
                foreach (var parameterName in Parameters.Keys.Cast<string>())
                {
                    var matchingWorkflowParameter = workflowParameters.FirstOrDefault(model => model.Name.EqualsIgnoreCase(parameterName));
                    if (matchingWorkflowParameter == null)
                    {
                        throw new Exception($"Unknown parameter {parameterName}. Parameters for this workflow are " + string.Join(",", workflowParameters.Select(model => model.Name)));
                    }

                    var currentValue = Parameters[parameterName];
                    // A switch becomes True or False, a Variable is passed by its name, a
                    // SecureString is turned into plain text by FromSecureString, null becomes an
                    // empty string, and anything else uses ToString, so 5 becomes "5".
                    string value = currentValue switch
                    {
                        SwitchParameter sw => sw.ToBool().ToString(),
                        Variable var => var.Name,
                        SecureString str => str.FromSecureString(),
                        null => string.Empty,
                        _ => currentValue.ToString()
                    };

                    // The fallback covers a ToString override that returns null.
                    parameters[parameterName] = value ?? string.Empty;
                }
            }

            return parameters;
        }

        /// <summary>
        /// Reads UAJobId from the session. A numeric string is parsed, so "42" gives 42. A boxed
        /// long is used as is. Any other type, such as a boxed int, leaves -1, and a non-numeric
        /// string gives 0 because a failed TryParse sets its out value to zero.
        /// </summary>
        private long GetParentJobId()
        {
            var parentJobId = -1L;
            switch (GetVariableValue("UAJobId"))
            {
                case string jobIdValue:
                    long.TryParse(jobIdValue, out parentJobId);
                    break;
                case long jobIdLong:
                    parentJobId = jobIdLong;
                    break;
                default:
                    break;
            }

            return parentJobId;
        }

        /// <summary>
        /// Works like GetParentJobId but reads UAScheduleId: -1 when the variable is absent or of
        /// another type, and 0 for a string that does not parse.
        /// </summary>
        private long GetScheduleId()
        {
            var scheduleId = -1L;
            switch (GetVariableValue("UAScheduleId"))
            {
                case string scheduleIdValue:
                    long.TryParse(scheduleIdValue, out scheduleId);
                    break;
                case long scheduleIdLong:
                    scheduleId = scheduleIdLong;
                    break;
                default:
                    break;
            }

            return scheduleId;
        }
    }
}
