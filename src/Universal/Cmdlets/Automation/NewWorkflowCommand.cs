/*
 * Creates a workflow from a name, a description, a module, a read permission, a list of workflow
 * parameters and an optional definition script block. The script block must produce no output, one
 * string, or one WorkflowActivityDefinition. A definition object is turned into definition text by
 * a workflow activity service, either one found in the session's service provider or the connected
 * one. The choice follows the same connection checks as activity creation. Unless -Configuration
 * is set, the workflow is saved through the workflow model service, and the returned object is
 * written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Models.Workflows;

namespace Universal.Cmdlets.Automation
{
    [Cmdlet(VerbsCommon.New, "PSUWorkflow")]
    public class NewWorkflowCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        [Parameter]
        public string Description { get; set; }

        [Parameter]
        public ScriptBlock Definition { get; set; }

        [Parameter]
        public List<WorkflowParameter> WorkflowParameters { get; set; } = new List<WorkflowParameter>();

        [Parameter]
        public string Module { get; set; }

        [Parameter]
        public string ReadPermission { get; set; }

        protected override void ProcessRecord()
        {
            var definition = string.Empty;
            // Without -Definition the workflow keeps an empty definition string.
            if (Definition != null)
            {
                var resolvedDefinition = ResolveDefinition(Definition);
                if (resolvedDefinition is WorkflowActivityDefinition workflowActivityDefinition)
                {
                    definition = BuildWorkflowDefinition(workflowActivityDefinition);
                }
                else if (resolvedDefinition is string s)
                {
                    definition = s;
                }
                else
                {
                    throw new PSArgumentException("Definition must return a string or WorkflowActivityDefinition.", nameof(Definition));
                }
            }

            var workflow = new Workflow()
            {
                Name = Name,
                Description = Description,
                Module = Module,
                Definition = definition,
                ReadOnly = InReadonlyRegion,
                ReadPermission = ReadPermission,
                WorkflowParameters = WorkflowParameters
            };

            // With -Configuration the object is only written, not saved; otherwise the written
            // object is what CreateAsync returned.
            if (!Configuration)
            {
                workflow = GetService<PowerShellUniversal.Platform.IModelService<Workflow>>().CreateAsync(workflow).ToResult();
            }

            WriteObject(workflow);
        }

        private string BuildWorkflowDefinition(WorkflowActivityDefinition workflowActivityDefinition)
        {
            // Same local-versus-remote rule as activity metadata: -Configuration, or no explicit
            // or session-default connection, means the session's ServiceProvider is tried first.
            if (ShouldUseLocalWorkflowActivityService())
            {
                var serviceProvider = SessionState.PSVariable.GetValue("ServiceProvider") as IServiceProvider;
                if (serviceProvider != null)
                {
                    // Uses a new DI scope when a scope factory exists, falling back to the root
                    // provider; the scope is disposed once the definition text is built.
                    using var scope = (serviceProvider.GetService(typeof(IServiceScopeFactory)) as IServiceScopeFactory)?.CreateScope();
                    var scopedProvider = scope?.ServiceProvider ?? serviceProvider;
                    if (scopedProvider.GetService(typeof(IWorkflowActivityService)) is IWorkflowActivityService localWorkflowActivityService)
                    {
                        return BuildWorkflowDefinition(localWorkflowActivityService, workflowActivityDefinition);
                    }
                }
            }

            return BuildWorkflowDefinition(GetService<IWorkflowActivityService>(), workflowActivityDefinition);
        }

        private string BuildWorkflowDefinition(IWorkflowActivityService workflowActivityService, WorkflowActivityDefinition workflowActivityDefinition)
        {
            var definition = workflowActivityService.BuildWorkflowDefinition(new WorkflowActivityDefinitionBuildRequest
            {
                WorkflowName = Name,
                Root = workflowActivityDefinition
            }).ToResult();

            // A blank result from the service is turned into an error, so an empty definition is
            // never saved from an activity tree.
            if (string.IsNullOrWhiteSpace(definition))
            {
                throw new InvalidOperationException($"Failed to build workflow definition for workflow '{Name}'.");
            }

            return definition;
        }

        private bool ShouldUseLocalWorkflowActivityService()
        {
            if (Configuration)
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(ComputerName) ||
                !string.IsNullOrWhiteSpace(AppToken) ||
                Credential != null ||
                UseDefaultCredentials ||
                Integrated)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(GetStringSessionValue("DefaultComputerName")) ||
                !string.IsNullOrWhiteSpace(GetStringSessionValue("DefaultAppToken")) ||
                SessionState.PSVariable.GetValue("DefaultCredential") is PSCredential ||
                GetBoolSessionValue("DefaultUseDefaultCredentials") ||
                !string.IsNullOrWhiteSpace(GetStringSessionValue("PSUURL")))
            {
                return false;
            }

            return true;
        }

        private string GetStringSessionValue(string variableName)
        {
            return SessionState.PSVariable.GetValue(variableName) as string ?? string.Empty;
        }

        private bool GetBoolSessionValue(string variableName)
        {
            return SessionState.PSVariable.GetValue(variableName) is bool value && value;
        }

        /// <summary>
        /// Invokes the script block, unwraps each output and drops nulls. No output yields an empty
        /// string, and two or more outputs throw. For example, output of "text" and $null leaves
        /// one item, "text".
        /// </summary>
        private static object ResolveDefinition(ScriptBlock definition)
        {
            var results = definition.Invoke()
                .Select(result => result?.BaseObject)
                .Where(result => result != null)
                .ToArray();

            if (results.Length == 0)
            {
                return string.Empty;
            }

            if (results.Length > 1)
            {
                throw new PSArgumentException("Definition script block must return a single string or WorkflowActivityDefinition.", nameof(Definition));
            }

            return results[0];
        }
    }
}
