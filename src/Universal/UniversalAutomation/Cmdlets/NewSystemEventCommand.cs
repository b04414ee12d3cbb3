/*
 * Builds a system event definition that links a script to an event type, a condition, an optional
 * name and a namespace that defaults to root/cimv2. The cmdlet saves the definition through the
 * client unless in configuration mode, then writes it. As with the hotkey cmdlet, the script's
 * parameters come from PSU_Database or the server and become dynamic parameters. ProcessRecord
 * forwards bound values not belonging to the cmdlet as serialized script parameters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;

namespace UniversalAutomation.Cmdlets
{
    [Cmdlet(VerbsCommon.New, "PSUSystemEvent")]
    public class NewSystemEventCommand : RemoteCommand, IDynamicParameters
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 1)]
        public Script Script { get; set; }

        [Parameter]
        public Variable Credential { get; set; }

        [Parameter]
        public string Environment { get; set; }

        [Parameter]
        public SystemEventType Type { get; set; }

        [Parameter(Mandatory = true)]
        public string Condition { get; set; }

        [Parameter]
        public string Name { get; set; }

        [Parameter]
        public string Namespace { get; set; } = "root/cimv2";

        /// <summary>
        /// Names excluded from forwarding. Common and optional common parameters are excluded
        /// separately in ProcessRecord.
        /// </summary>
        private readonly string[] knownParameters = new[]
        {
            nameof(Script),
            nameof(ComputerName),
            nameof(AppToken),
            nameof(Credential),
            nameof(Environment),
            nameof(Integrated),
            nameof(Type),
            nameof(Condition),
            nameof(Name),
            nameof(Namespace)
        };

        private ScriptParameter[] GetScriptParameters()
        {
            // Unlike the server path, this branch checks for a null Script first, because it
            // dereferences Script.FullPath.
            if (Configuration) {
                if (Script is null) {
                    return new ScriptParameter[0];
                }

                var database = SessionState.PSVariable.GetValue("PSU_Database") as IDatabase;
                var dbScript = database.Scripts.Where(m => m.FullPath == Script.FullPath.Replace('\\', Path.DirectorySeparatorChar)).FirstOrDefault();

                if (dbScript == null) {
                    return new ScriptParameter[0];
                }

                if (dbScript.ScriptParameters is null) {
                    return new ScriptParameter[0];
                }

                return dbScript.ScriptParameters.ToArray();
            }

            if(Script is null) {
                return Array.Empty<ScriptParameter>();
            }

            // An Id of 0 triggers a lookup by normalized path, and the server copy replaces the
            // Script property for later calls.
            if (Script.Id == 0) {
                Script = Client.GetScriptByName(Script.FullPath?.Replace('\\', Path.DirectorySeparatorChar)).ToResult();                
            }

            return Client.GetScriptParameters(Script).ToResult().ToArray();
        }

        public object GetDynamicParameters()
        {
            var parameters = new RuntimeDefinedParameterDictionary();

            var scriptParameters = GetScriptParameters();

            foreach (var param in scriptParameters) {
                Type paramType = typeof(object);

                try {
                    // For example, "[string]" evaluates to System.String. On an exception, a
                    // warning is written and the type stays object.
                    paramType = InvokeCommand.InvokeScript("[" + param.Type + "]").Select(m => m.BaseObject).Cast<Type>().FirstOrDefault();
                }
                catch (Exception ex) {
                    WriteWarning(ex.Message);
                }

                var dynamicParam = new RuntimeDefinedParameter(param.Name, paramType, new Collection<Attribute>()
                {
                    new ParameterAttribute()
                });

                // Keys come from the script's parameter names, so each name gets one runtime
                // parameter.
                parameters.Add(param.Name, dynamicParam);
            }
            return parameters;
        }

        protected override void ProcessRecord()
        {
            // Namespace falls back to root/cimv2 when not given.
            var result = new SystemEvent()
            {
                Script = Script.FullPath?.Replace('\\', Path.DirectorySeparatorChar),
                Credential = Credential?.Name,
                Environment = Environment,
                Type = Type,
                Condition = Condition,
                Name = Name,
                Namespace = Namespace
            };

            var allParameters = GetScriptParameters();

            var parameters = new List<ScheduleParameter>();

            if (allParameters.Any())
            {
                // This filter excludes cmdlet and common parameters rather than requiring a script
                // match. The First call below therefore needs a script parameter with each
                // remaining name, or it throws InvalidOperationException.
                foreach (var boundParameterName in MyInvocation.BoundParameters.Keys.Where(m => !knownParameters.Contains(m) && !CommonParameters.Contains(m) && !OptionalCommonParameters.Contains(m)))
                {
                    var value = MyInvocation.BoundParameters[boundParameterName];

                    var parameter = new ScheduleParameter()
                    {
                        Name = boundParameterName,
                        Value = PSSerializer.Serialize(value),
                        Type = allParameters.First(m => m.Name.Equals(boundParameterName, StringComparison.OrdinalIgnoreCase)).Type
                    };

                    parameters.Add(parameter);
                }

                result.Parameters = parameters;
            }

            // Configuration mode writes the unsaved definition. Otherwise the server's returned
            // copy is written.
            if (!Configuration) {
                result = Client.NewSystemEvent(result).ToResult();
            }

            WriteObject(result);
        }
    }
}
