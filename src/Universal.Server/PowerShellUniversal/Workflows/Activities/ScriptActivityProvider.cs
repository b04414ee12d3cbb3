/*
 * Publishes each stored script as its own workflow activity type. Scripts are loaded in a new
 * service scope whenever descriptors are requested, and every script with a path becomes a
 * descriptor whose constructor builds a ScriptActivity bound to that path. Each descriptor carries
 * two fixed inputs plus one synthetic input per named script parameter, whose value lives in the
 * activity's SyntheticProperties under the input name, the same dictionary ScriptActivity reads
 * when building job parameters. A parameter's input type comes from its recorded .NET type name
 * when that resolves, otherwise from its display type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;
using Elsa.Features.Services;
using Elsa.Workflows;
using Elsa.Workflows.Models;
using Elsa.Workflows.UIHints;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Platform;
using UniversalAutomation;

namespace PowerShellUniversal.Workflows.Activities
{
    public class ScriptActivityProvider : IActivityProvider
    {
        private readonly IServiceScopeFactory scopeFactory;
        private readonly IActivityFactory activityFactory;

        public ScriptActivityProvider(
            IServiceScopeFactory scopeFactory,
            IActivityFactory activityFactory)
        {
            this.scopeFactory = scopeFactory;
            this.activityFactory = activityFactory;
        }

        public async ValueTask<IEnumerable<ActivityDescriptor>> GetDescriptorsAsync(CancellationToken cancellationToken = default)
        {
            // The scope and the script service resolved from it are disposed when this method
            // returns, so scripts are read again on every call.
            await using var scope = this.scopeFactory.CreateAsyncScope();
            var scriptService = scope.ServiceProvider.GetRequiredService<IModelService<Script>>();

            IEnumerable<Script> scripts;
            // A load failure is logged and yields an empty descriptor list instead of propagating
            // the exception.
            try
            {
                scripts = await scriptService.GetAll();
            }
            catch (Exception ex)
            {
                scope.ServiceProvider.GetService<ILogger<ScriptActivityProvider>>()?.LogError(ex, "Failed to load scripts for workflow activities.");
                return Array.Empty<ActivityDescriptor>();
            }

            // Scripts with a null or empty path are skipped, since the path feeds both the type
            // name and the activity.
            return scripts
                .Where(s => !string.IsNullOrEmpty(s.FullPath))
                .Select(CreateDescriptor)
                .ToList();
        }

        private ActivityDescriptor CreateDescriptor(Script script)
        {
            var scriptPath = script.FullPath;
            // Falls back to the file name without extension, e.g. "Reports/Daily.ps1" gives
            // "Daily".
            var name = script.Name ?? Path.GetFileNameWithoutExtension(scriptPath);
            // Both separator styles become dots, and leading dots are trimmed, e.g.
            // "\Reports\Daily.ps1" becomes ".Reports.Daily.ps1", then
            // "PSU.Script.Reports.Daily.ps1".
            var typeName = $"PSU.Script.{scriptPath.Replace('\\', '.').Replace('/', '.').TrimStart('.')}";

            // Built once per descriptor and captured by the constructor below, so every instance
            // of this activity type shares the same input list.
            var inputs = BuildInputDescriptors(script);

            return new ActivityDescriptor
            {
                TypeName = typeName,
                Namespace = "PSU.Scripts",
                Version = 1,
                Name = name,
                DisplayName = name,
                Description = script.Description,
                Category = "Scripts",
                Kind = ActivityKind.Action,
                IsBrowsable = true,
                Inputs = inputs,
                CustomProperties =
                {
                    ["RootType"] = nameof(ScriptActivity),
                    ["ScriptFullPath"] = scriptPath,
                },
                Constructor = context =>
                {
                    // The path is assigned after creation because ScriptActivity has no input for
                    // it; RestoreLegacyInputs receives the same descriptor list built above.
                    var instance = (ScriptActivity)activityFactory.Create(typeof(ScriptActivity), context);
                    instance.ScriptFullPath = scriptPath;
                    ScriptParameterInputNames.RestoreLegacyInputs(instance, inputs);
                    return new ActivityConstructionResult(instance);
                },
            };
        }

        /// <summary>
        /// The two fixed inputs come first; script parameters follow in declaration order with
        /// Order starting at 1, and unnamed parameters are skipped without using an order number.
        /// </summary>
        private static List<InputDescriptor> BuildInputDescriptors(Script script)
        {
            // The second setter accepts a bool or text that bool.TryParse reads, so "True" gives
            // true while null or "yes" gives false.
            var inputs = new List<InputDescriptor>
            {
                new()
                {
                    // Wrapped as Input<bool> so it can be evaluated at run time, unlike the plain
                    // bool below; IsSynthetic false keeps it out of the job parameters.
                    Name = nameof(ScriptActivity.FailOnScriptError),
                    DisplayName = "Fail On Script Error",
                    Description = "When true, the workflow faults if the script ends with a failed, error, or timed-out status.",
                    Type = typeof(bool),
                    UIHint = InputUIHints.Checkbox,
                    IsWrapped = true,
                    DefaultValue = true,
                    IsSynthetic = false,
                    IsBrowsable = true,
                    ValueGetter = static activity => ((ScriptActivity)activity).FailOnScriptError,
                    ValueSetter = static (activity, value) => ((ScriptActivity)activity).FailOnScriptError = (Input<bool>)value!,
                },
                new()
                {
                    Name = nameof(ScriptActivity.DeconstructHashtableOutput),
                    DisplayName = "Deconstruct Hashtable Output",
                    Description = "When true, hashtable output from the script is deconstructed into individual workflow outputs.",
                    Type = typeof(bool),
                    UIHint = InputUIHints.Checkbox,
                    IsWrapped = false,
                    DefaultValue = true,
                    IsSynthetic = false,
                    IsBrowsable = true,
                    ValueGetter = static activity => ((ScriptActivity)activity).DeconstructHashtableOutput,
                    ValueSetter = static (activity, value) => ((ScriptActivity)activity).DeconstructHashtableOutput = value is bool boolValue ? boolValue : bool.TryParse(value?.ToString(), out var parsed) && parsed,
                },
            };

            // A script with no parameter list gets only the two fixed inputs.
            if (script.ScriptParameters == null)
            {
                return inputs;
            }

            var order = 1;
            foreach (var parameter in script.ScriptParameters)
            {
                if (string.IsNullOrEmpty(parameter.Name))
                {
                    continue;
                }

                var scriptParameterName = parameter.Name;
                // This name is the SyntheticProperties key; ScriptActivity converts it with
                // ToParameterName when building job parameters.
                var inputName = ScriptParameterInputNames.ToInputName(scriptParameterName);

                // Each loop iteration declares a new inputName, so every getter and setter closure
                // keys on its own parameter; dynamic parameters stay as inputs but are hidden from
                // browsing.
                inputs.Add(new()
                {
                    Name = inputName,
                    DisplayName = parameter.DisplayName ?? scriptParameterName,
                    Description = parameter.HelpText,
                    Type = ResolveParameterType(parameter),
                    UIHint = GetUIHint(parameter),
                    IsWrapped = true,
                    IsSynthetic = true,
                    AutoEvaluate = true,
                    DefaultValue = parameter.DefaultValue,
                    IsBrowsable = !parameter.Dynamic,
                    Order = order++,
                    ValueGetter = activity => activity.SyntheticProperties.TryGetValue(inputName, out var value) ? value : null,
                    ValueSetter = (activity, value) => activity.SyntheticProperties[inputName] = value,
                });
            }

            return inputs;
        }

        /// <summary>
        /// A switch type maps to bool and a resolvable type name is used as is; otherwise the
        /// display type decides, e.g. an unresolvable name with Integer display gives int, and
        /// unknown display types give string.
        /// </summary>
        private static Type ResolveParameterType(ScriptParameter parameter)
        {
            if (!string.IsNullOrWhiteSpace(parameter.Type))
            {
                if (parameter.Type == typeof(SwitchParameter).FullName)
                {
                    return typeof(bool);
                }

                var resolved = ResolveType(parameter.Type);
                if (resolved != null)
                {
                    return resolved;
                }
            }

            return parameter.DisplayType switch
            {
                ParameterType.Boolean => typeof(bool),
                ParameterType.Integer => typeof(int),
                ParameterType.DateTime => typeof(DateTime),
                ParameterType.Date => typeof(DateOnly),
                ParameterType.TimeOnly => typeof(TimeOnly),
                _ => typeof(string),
            };
        }

        private static Type? ResolveType(string typeName)
        {
            // Without an assembly qualifier, Type.GetType searches only the calling assembly and
            // the core library, so loaded assemblies are tried next; a type in an unloaded
            // assembly returns null.
            var type = Type.GetType(typeName, throwOnError: false);
            if (type != null)
            {
                return type;
            }

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(typeName, throwOnError: false);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        /// <summary>
        /// Only the Boolean display type gets a checkbox; every other parameter uses a single-line
        /// editor.
        /// </summary>
        private static string GetUIHint(ScriptParameter parameter)
        {
            return parameter.DisplayType == ParameterType.Boolean
                ? InputUIHints.Checkbox
                : InputUIHints.SingleLine;
        }
    }
}
