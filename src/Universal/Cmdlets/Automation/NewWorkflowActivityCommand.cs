/*
 * Builds one workflow activity definition from an activity type name, checked against metadata the
 * workflow activity service returns for that type. The metadata is fetched once per cmdlet
 * instance and cached, so dynamic parameter discovery and ProcessRecord share it. Each browsable
 * metadata parameter becomes a runtime parameter. Values from -Parameters, -Expressions and the
 * bound dynamic parameters are merged into property values: nested activity lists, PowerShell
 * expression text, or PSSerializer output. The metadata comes from an in-session service provider
 * when no remote connection is configured, and otherwise from the connected service.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Models.Workflows;

namespace Universal.Cmdlets.Automation
{
    [Cmdlet(VerbsCommon.New, "PSUWorkflowActivity")]
    public class NewWorkflowActivityCommand : GrpcCommand, IDynamicParameters
    {
        /// <summary>
        /// Expression type written on every property whose value is script text rather than a
        /// serialized literal.
        /// </summary>
        private const string PowerShellExpressionType = "PowerShell";
        /// <summary>
        /// Cached metadata for Type; it stays null until a lookup succeeds, so a failed lookup is
        /// retried on the next GetMetadata call.
        /// </summary>
        private WorkflowActivityMetadata _metadata;

        [Parameter(Mandatory = true, Position = 0)]
        public string Type { get; set; } = string.Empty;

        [Parameter]
        public string Id { get; set; }

        [Parameter]
        public string Name { get; set; }

        [Parameter]
        public string ScriptFullPath { get; set; }

        [Parameter]
        public bool TrueContinueAfterDecision { get; set; } = true;

        [Parameter]
        public bool FalseContinueAfterDecision { get; set; } = true;

        [Parameter]
        public Hashtable Parameters { get; set; }

        [Parameter]
        public Hashtable Expressions { get; set; }

        /// <summary>
        /// PowerShell can call this before Type is bound, so an empty Type yields no dynamic
        /// parameters instead of an error.
        /// </summary>
        public object GetDynamicParameters()
        {
            if (string.IsNullOrWhiteSpace(Type))
            {
                return null;
            }

            try
            {
                var metadata = GetMetadata();
                var dynamicParameters = new RuntimeDefinedParameterDictionary();

                // Parameters whose names clash with the fixed or common parameters are skipped,
                // because registering them again would collide with the existing parameter names.
                foreach (var parameter in metadata.Parameters.Where(x => x.IsBrowsable))
                {
                    if (KnownParameters.Contains(parameter.Name, System.StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var runtimeParameter = new RuntimeDefinedParameter(
                        parameter.Name,
                        ResolveParameterType(parameter),
                        new System.Collections.ObjectModel.Collection<System.Attribute>
                        {
                            new ParameterAttribute()
                        });

                    // Each runtime parameter carries only a bare ParameterAttribute, so every
                    // dynamic parameter is optional and named.
                    dynamicParameters[parameter.Name] = runtimeParameter;
                }

                return dynamicParameters;
            }
            catch (System.Exception ex)
            {
                WriteWarning($"Failed to load workflow activity parameters. Use -Parameters instead. {ex.Message}");
                return null;
            }
        }

        protected override void ProcessRecord()
        {
            // Uses the cached metadata when dynamic parameter discovery already loaded it.
            var metadata = GetMetadata();
            var propertyValues = BuildProperties(metadata);

            var activity = new WorkflowActivityDefinition
            {
                Type = metadata.PreferredTypeName,
                Id = Id,
                Name = Name,
                ScriptFullPath = ScriptFullPath,
                TrueContinueAfterDecision = TrueContinueAfterDecision,
                FalseContinueAfterDecision = FalseContinueAfterDecision,
                Properties = propertyValues
            };

            WriteObject(activity);
        }

        private WorkflowActivityMetadata GetMetadata()
        {
            if (_metadata != null)
            {
                return _metadata;
            }

            // A null result means the type is unknown and ends in an InvalidOperationException,
            // not a null activity.
            var metadata = ResolveMetadata();
            if (metadata == null)
            {
                throw new System.InvalidOperationException($"Unknown workflow activity type '{Type}'.");
            }

            _metadata = metadata;
            return _metadata;
        }

        private WorkflowActivityMetadata ResolveMetadata()
        {
            if (ShouldUseLocalMetadataServiceProvider())
            {
                // When the session has no ServiceProvider variable, or it holds no
                // IWorkflowActivityService, control falls through to the service from GetService.
                var serviceProvider = SessionState.PSVariable.GetValue("ServiceProvider") as System.IServiceProvider;
                if (serviceProvider != null)
                {
                    // Resolves the service from a fresh scope when a scope factory is registered;
                    // the root provider is used otherwise. The scope is disposed after the
                    // metadata call returns.
                    using var scope = (serviceProvider.GetService(typeof(IServiceScopeFactory)) as IServiceScopeFactory)?.CreateScope();
                    var scopedProvider = scope?.ServiceProvider ?? serviceProvider;
                    if (scopedProvider.GetService(typeof(IWorkflowActivityService)) is IWorkflowActivityService localWorkflowActivityService)
                    {
                        return localWorkflowActivityService.GetMetadata(new WorkflowActivityMetadataRequest
                        {
                            Type = Type,
                            ScriptFullPath = ScriptFullPath
                        }).ToResult();
                    }
                }
            }

            return GetService<IWorkflowActivityService>().GetMetadata(new WorkflowActivityMetadataRequest
            {
                Type = Type,
                ScriptFullPath = ScriptFullPath
            }).ToResult();
        }

        /// <summary>
        /// Decides between the in-session provider and the connected service. -Configuration always
        /// selects local. Any explicit connection argument, or any session default (computer name,
        /// app token, credential, default-credentials flag or PSUURL), selects remote. With none of
        /// these set, local is used.
        /// </summary>
        private bool ShouldUseLocalMetadataServiceProvider()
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
            // Only a real boolean true counts; a missing variable or a non-bool value reads as
            // false.
            return SessionState.PSVariable.GetValue(variableName) is bool value && value;
        }

        /// <summary>
        /// Merges property inputs and converts each one to a WorkflowActivityPropertyValue. Names
        /// match metadata case-insensitively, and any unknown name throws. ToDictionary throws if
        /// the metadata lists two parameters whose names differ only in case.
        /// </summary>
        private IList<WorkflowActivityPropertyValue> BuildProperties(WorkflowActivityMetadata metadata)
        {
            var parameterByName = metadata.Parameters.ToDictionary(x => x.Name, x => x, System.StringComparer.OrdinalIgnoreCase);
            var resolvedParameters = new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);
            var resolvedExpressions = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

            if (Parameters != null)
            {
                foreach (DictionaryEntry entry in Parameters)
                {
                    // Entries with non-string keys are dropped without an error.
                    if (entry.Key is string key)
                    {
                        resolvedParameters[key] = entry.Value;
                    }
                }
            }

            if (Expressions != null)
            {
                foreach (DictionaryEntry entry in Expressions)
                {
                    // Null expression values are dropped, so that key counts as having no
                    // expression.
                    if (entry.Key is string key && entry.Value != null)
                    {
                        // A script block is stored as its text. For example, @{ Message = { $x } }
                        // stores " $x " for Message.
                        resolvedExpressions[key] = entry.Value is ScriptBlock scriptBlock
                            ? scriptBlock.ToString()
                            : entry.Value.ToString() ?? string.Empty;
                    }
                }
            }

            // Bound dynamic parameters are merged after -Parameters, so for the same name (in any
            // case) the dynamic parameter value wins.
            foreach (var pair in MyInvocation.BoundParameters)
            {
                if (KnownParameters.Contains(pair.Key, System.StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                resolvedParameters[pair.Key] = pair.Value;
            }

            var propertyValues = new List<WorkflowActivityPropertyValue>();

            // Chooses one representation for each value. An activity collection always becomes
            // nested activities, even if an expression exists. Otherwise an expression under the
            // same key overrides the literal. A ScriptBlock value becomes an expression. Anything
            // else is serialized with PSSerializer.
            foreach (var pair in resolvedParameters)
            {
                if (!parameterByName.TryGetValue(pair.Key, out var parameter))
                {
                    throw new System.InvalidOperationException($"Unknown parameter '{pair.Key}' for workflow activity '{Type}'.");
                }

                var propertyValue = new WorkflowActivityPropertyValue
                {
                    Name = parameter.Name,
                    TypeName = parameter.TypeName
                };

                if (parameter.IsActivityCollection)
                {
                    propertyValue.Activities = NormalizeActivities(pair.Value);
                }
                else if (resolvedExpressions.TryGetValue(pair.Key, out var expressionValue))
                {
                    propertyValue.ExpressionType = PowerShellExpressionType;
                    propertyValue.ExpressionValue = expressionValue;
                }
                else if (pair.Value is ScriptBlock scriptBlock)
                {
                    propertyValue.ExpressionType = PowerShellExpressionType;
                    propertyValue.ExpressionValue = scriptBlock.ToString();
                }
                else
                {
                    propertyValue.SerializedValue = PSSerializer.Serialize(NormalizeLiteralValue(pair.Value));
                }

                propertyValues.Add(propertyValue);
            }

            // Adds expressions that have no matching value. Keys already handled above are
            // skipped, so each name yields one property.
            foreach (var pair in resolvedExpressions)
            {
                if (resolvedParameters.ContainsKey(pair.Key))
                {
                    continue;
                }

                if (!parameterByName.TryGetValue(pair.Key, out var parameter))
                {
                    throw new System.InvalidOperationException($"Unknown expression parameter '{pair.Key}' for workflow activity '{Type}'.");
                }

                propertyValues.Add(new WorkflowActivityPropertyValue
                {
                    Name = parameter.Name,
                    TypeName = parameter.TypeName,
                    ExpressionType = PowerShellExpressionType,
                    ExpressionValue = pair.Value
                });
            }

            return propertyValues;
        }

        private static object NormalizeLiteralValue(object value)
        {
            // Unwraps the PSObject so the underlying object is serialized, not its PowerShell
            // wrapper.
            if (value is PSObject pso)
            {
                value = pso.BaseObject;
            }

            // A switch is stored as its plain IsPresent boolean.
            return value is SwitchParameter switchParameter
                ? switchParameter.IsPresent
                : value;
        }

        /// <summary>
        /// Produces a flat list of activity definitions. A single definition becomes a one-item
        /// list. A script block is invoked and its output handled again. Any other enumerable (but
        /// not a string) must contain only definitions and may be empty. Any other value, including
        /// null, throws.
        /// </summary>
        private static IList<WorkflowActivityDefinition> NormalizeActivities(object value)
        {
            if (value is PSObject pso)
            {
                value = pso.BaseObject;
            }

            if (value is ScriptBlock scriptBlock)
            {
                // Invoke returns a collection of PSObjects, so the recursive call takes the
                // enumerable branch and unwraps each item.
                return NormalizeActivities(scriptBlock.Invoke());
            }

            if (value is WorkflowActivityDefinition activity)
            {
                return new List<WorkflowActivityDefinition>(1) { activity };
            }

            if (value is IEnumerable enumerable && value is not string)
            {
                var activities = new List<WorkflowActivityDefinition>();
                foreach (var item in enumerable)
                {
                    var activityItem = item is PSObject activityPsObject ? activityPsObject.BaseObject : item;
                    if (activityItem is WorkflowActivityDefinition nestedActivity)
                    {
                        activities.Add(nestedActivity);
                        continue;
                    }

                    throw new System.InvalidOperationException("Activity collection parameters only support WorkflowActivityDefinition values.");
                }

                return activities;
            }

            throw new System.InvalidOperationException("Activity collection parameters only support WorkflowActivityDefinition values.");
        }

        /// <summary>
        /// Picks the .NET type for a dynamic parameter, defaulting to object whenever the type is
        /// not simple or cannot be resolved.
        /// </summary>
        private System.Type ResolveParameterType(WorkflowActivityParameterMetadata parameter)
        {
            if (parameter.IsActivityCollection || parameter.IsWrapped || parameter.IsSynthetic)
            {
                return typeof(object);
            }

            var typeName = parameter.TypeName;
            // A PSCredential-typed activity parameter is offered as the PowerShellUniversal
            // Variable type instead.
            if (string.Equals(typeName, typeof(System.Management.Automation.PSCredential).FullName, System.StringComparison.OrdinalIgnoreCase))
            {
                typeName = typeof(PowerShellUniversal.Variable).FullName;
            }

            if (string.IsNullOrWhiteSpace(typeName))
            {
                return typeof(object);
            }

            try
            {
                // PSTypeName.Type is null for an unresolvable name, and a lookup exception is also
                // caught, so both cases fall back to object.
                return new PSTypeName(typeName).Type ?? typeof(object);
            }
            catch
            {
                return typeof(object);
            }
        }

        /// <summary>
        /// Names never treated as activity properties: the fixed parameters, the connection
        /// parameters and the PowerShell common parameters. It is used when creating dynamic
        /// parameters and when reading BoundParameters.
        /// </summary>
        private static readonly string[] KnownParameters =
        {
            nameof(Type),
            nameof(Id),
            nameof(Name),
            nameof(ScriptFullPath),
            nameof(TrueContinueAfterDecision),
            nameof(FalseContinueAfterDecision),
            nameof(Parameters),
            nameof(Expressions),
            nameof(ComputerName),
            nameof(AppToken),
            nameof(Credential),
            nameof(UseDefaultCredentials),
            nameof(Integrated),
            nameof(TrustCertificate),
            nameof(Cookies),
            "Verbose",
            "Debug",
            "ErrorAction",
            "WarningAction",
            "InformationAction",
            "ProgressAction",
            "ErrorVariable",
            "WarningVariable",
            "InformationVariable",
            "OutVariable",
            "OutBuffer",
            "PipelineVariable"
        };
    }
}
