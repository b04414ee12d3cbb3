/*
 * Starts an AI agent run as a job. It checks the prompt and the middleware context, then resolves
 * the agent name from a string or an agent object. The prompt, the selected tools and any extra
 * hashtable entries become job parameters, sent in an InvokeAiPromptRequest through the job
 * invoker service. The reply's job id, or else its run id, names the new job. With -Wait the
 * cmdlet runs Wait-PSUJob, passing on the connection parameters it was given; otherwise it fetches
 * and writes the job record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Models;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using UniversalDashboard;

namespace UniversalAutomation
{
    /// <summary>
    /// ProcessRecord runs once per pipeline input, so piping several agents starts one job for
    /// each.
    /// </summary>
    [Cmdlet("Invoke", "PSUAiAgent")]
    public class InvokeAiAgentCommand : GrpcCommand
    {
        /// <summary>
        /// Typed as object so that ResolveAgentName can accept a name string, an AiAgent, or an
        /// AiAgent wrapped in a PSObject.
        /// </summary>
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true)]
        [Alias("Name")]
        public object? AiAgent { get; set; }

        /// <summary>
        /// ValidateNotNullOrEmpty still lets a whitespace-only prompt through, so ProcessRecord
        /// rejects that case itself.
        /// </summary>
        [Parameter(Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string? Prompt { get; set; }

        [Parameter]
        public Hashtable? Parameters { get; set; }

        /// <summary>
        /// AllowEmptyCollection lets an empty array bind, and it is still forwarded, because
        /// ProcessRecord checks whether the parameter was bound rather than its length.
        /// </summary>
        [Parameter]
        [AllowEmptyCollection]
        [SupportsWildcards]
        [ValidateNotNull]
        public string[]? AiTool { get; set; }

        [Parameter]
        public SwitchParameter Wait { get; set; }

        /// <summary>
        /// Only a positive value is passed to Wait-PSUJob as -Timeout; zero or a negative value
        /// leaves Wait-PSUJob's own default.
        /// </summary>
        [Parameter]
        public int WaitTimeout { get; set; }

        protected override void ProcessRecord()
        {
            if (string.IsNullOrWhiteSpace(Prompt))
            {
                throw new PSArgumentException("Prompt cannot be null, empty, or whitespace.", nameof(Prompt));
            }

            // Refuses to start a job when CanCreateJobs returns false for the session's
            // __PSUMiddlewareRunning value.
            if (!MiddlewareScriptParameters.CanCreateJobs(GetVariableValue("__PSUMiddlewareRunning")))
            {
                throw new InvalidOperationException("Job middleware cannot start jobs.");
            }

            // Resolved before any service is fetched, so an unusable AiAgent value fails without
            // contacting the server.
            var agentName = ResolveAgentName();
            var jobInvoker = GetService<IJobInvokerServiceGrpc>();
            var jobData = GetService<IJobDataService>();
            // Prompt is always the first job parameter and is sent trimmed, so "  hi " arrives as
            // "hi".
            var jobParameters = new List<JobParameter>
            {
                new JobParameter
                {
                    Name = "Prompt",
                    Type = typeof(string).FullName!,
                    StringValue = Prompt.Trim()
                }
            };

            // Checked through BoundParameters so that an explicitly passed empty array still sends
            // an AiTool parameter, while omitting -AiTool sends none.
            if (MyInvocation.BoundParameters.ContainsKey(nameof(AiTool)))
            {
                foreach (var toolName in AiTool!)
                {
                    // Every name is checked before the AiTool parameter is added, so one blank
                    // entry rejects the whole list.
                    if (string.IsNullOrWhiteSpace(toolName))
                    {
                        throw new PSArgumentException("AI tool names cannot be null, empty, or whitespace.", nameof(AiTool));
                    }
                }

                jobParameters.Add(new JobParameter
                {
                    Name = "AiTool",
                    Type = typeof(string[]).FullName!,
                    StringArrayValue = AiTool!
                });
            }
            
            if (Parameters != null)
            {
                foreach (DictionaryEntry parameter in Parameters)
                {
                    // Keys go through ToString, so a numeric key 5 becomes the name "5"; a null
                    // key yields null and is rejected below.
                    var name = parameter.Key?.ToString();
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        throw new PSArgumentException("Parameter names cannot be null or empty.", nameof(Parameters));
                    }

                    // The name AiTool is reserved in any letter case, so the hashtable cannot
                    // supply or add to the tool list set by -AiTool.
                    if (string.Equals(name, "AiTool", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new PSArgumentException("Use -AiTool to select AI tools instead of the Parameters hashtable.", nameof(Parameters));
                    }

                    jobParameters.Add(CreateJobParameter(name!, parameter.Value));
                }
            }

            // The agent name travels in the Environment field. Source falls back to the enum
            // default when the job source variable is missing or is not a JobSource.
            var request = new InvokeAiPromptRequest
            {
                Environment = agentName,
                JobParameters = jobParameters,
                ParentJobId = GetParentJobId(),
                LineNumber = MyInvocation.ScriptLineNumber,
                Source = (GetVariableValue(UniversalDashboard.Constants.JobSourceVariable) as JobSource?) ?? default
            };

            // Any response other than Success becomes an exception carrying the response type and
            // message. TrimEnd drops the trailing space when the message is empty.
            var result = jobInvoker.InvokeAiPrompt(request).ToResult();
            if (result.ResultType != ResponseType.Success)
            {
                throw new Exception(
                    $"Failed to invoke AI agent. {result.ResultType} {result.Message}".TrimEnd());
            }

            // A positive JobId takes precedence. RunId is used only when there is no JobId, and if
            // neither is present the request keeps its defaults.
            var jobRequest = new JobIdRequest();
            if (result.JobId > 0)
            {
                jobRequest.Id = result.JobId;
            }
            else if (result.RunId is not null)
            {
                jobRequest.RunId = result.RunId.Value;
            }

            if (Wait)
            {
                var waitParams = "";
                if (WaitTimeout > 0)
                {
                    waitParams += $" -Timeout {WaitTimeout}";
                }
                if (MyInvocation.BoundParameters.ContainsKey(nameof(ComputerName)))
                {
                    // Single quotes are doubled so the value stays one single-quoted PowerShell
                    // string, for example host'a becomes 'host''a'.
                    waitParams += $" -ComputerName '{ComputerName?.Replace("'", "''")}'";
                }
                if (MyInvocation.BoundParameters.ContainsKey(nameof(AppToken)))
                {
                    waitParams += $" -AppToken '{AppToken?.Replace("'", "''")}'";
                }
                if (MyInvocation.BoundParameters.ContainsKey(nameof(UseDefaultCredentials)))
                {
                    waitParams += $" -UseDefaultCredentials";
                }
                if (MyInvocation.BoundParameters.ContainsKey(nameof(Integrated)))
                {
                    waitParams += $" -Integrated";
                }

                // Passing true to WriteObject enumerates Wait-PSUJob's output, so each result is
                // written as a separate pipeline object.
                if (result.JobId > 0)
                {
                    WriteObject(InvokeCommand.InvokeScript($"Wait-PSUJob -Silent -JobId {result.JobId} {waitParams}"), true);
                }
                else if (result.RunId.HasValue)
                {
                    WriteObject(InvokeCommand.InvokeScript($"Wait-PSUJob -Silent -JobRunId '{result.RunId.Value}' {waitParams}"), true);
                }
                else
                {
                    WriteObject(InvokeCommand.InvokeScript($"Wait-PSUJob -Silent -JobId {result.JobId} {waitParams}"), true);
                }
            }
            else
            {
                // Without -Wait, the cmdlet writes the job record looked up by the id or run id
                // chosen above.
                WriteObject(jobData.GetJob(jobRequest).ToResult());
            }
        }

        /// <summary>
        /// Arms are tried in order. An agent object with a blank Name falls through to null, so it
        /// gets the same error as an unknown value.
        /// </summary>
        private string ResolveAgentName()
        {
            var value = AiAgent switch
            {
                PowerShellUniversal.Models.Intelligence.AiAgent agent when !string.IsNullOrWhiteSpace(agent.Name) => agent.Name,
                PSObject {BaseObject: PowerShellUniversal.Models.Intelligence.AiAgent agent} when !string.IsNullOrWhiteSpace(agent.Name) => agent.Name,
                string name when !string.IsNullOrWhiteSpace(name) => name,
                _ => null
            };

            if (string.IsNullOrWhiteSpace(value))
            {
                throw new PSArgumentException("AiAgent must be the name of an AI agent or an AI agent object returned by Get-PSUAiAgent.", nameof(AiAgent));
            }

            return value;
        }

        /// <summary>
        /// Unwraps a PSObject first so that Type records the underlying .NET type. A switch is
        /// turned into a bool so it is stored as System.Boolean, and a null value is given the type
        /// System.Object.
        /// </summary>
        private static JobParameter CreateJobParameter(string name, object? value)
        {
            if (value is PSObject { BaseObject: var baseObject } && baseObject is not null)
            {
                value = baseObject;
            }

            if (value is SwitchParameter switchParameter)
            {
                value = switchParameter.ToBool();
            }

            var jobParameter = new JobParameter
            {
                Name = name,
                Type = value?.GetType().FullName ?? typeof(object).FullName!
            };

            // A Variable is sent by its name only, with type string, rather than as a serialized
            // object.
            if (value is Variable variable)
            {
                jobParameter.DisplayType = PowerShellUniversal.ParameterType.Variable;
                jobParameter.IsVariable = true;
                jobParameter.Value = variable.Name;
                jobParameter.Type = typeof(string).FullName!;

                return jobParameter;
            }

            if (value is System.Security.SecureString secureString)
            {
                jobParameter.DisplayType = PowerShellUniversal.ParameterType.SecureString;
                jobParameter.SecureStringValue = secureString.FromSecureString();
                jobParameter.Type = typeof(System.Security.SecureString).FullName!;

                return jobParameter;
            }

            // Any value that is not a Variable or a SecureString is sent as PSSerializer CliXml
            // text.
            jobParameter.Value = System.Management.Automation.PSSerializer.Serialize(value);

            return jobParameter;
        }

        /// <summary>
        /// Returns -1 when UAJobId is missing or is neither a string nor a long. A string is
        /// parsed, so "42" gives 42, but a string that fails to parse gives 0, because TryParse
        /// sets its out value to 0 on failure.
        /// </summary>
        private long GetParentJobId()
        {
            const string variableName = "UAJobId";
            long parentJobId = -1;

            switch (GetVariableValue(variableName))
            {
                case string stringValue:
                    long.TryParse(stringValue, out parentJobId);
                    break;
                case long jobId:
                    parentJobId = jobId;
                    break;
            }

            return parentJobId;
        }
    }
}
