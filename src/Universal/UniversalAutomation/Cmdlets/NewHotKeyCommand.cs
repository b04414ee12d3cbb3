/*
 * Builds a hotkey definition that ties a key combination to a script. It saves the definition
 * through the client, or in configuration mode only writes it out. The script's own parameters
 * become dynamic parameters of this cmdlet. GetScriptParameters reads them from the PSU_Database
 * session variable in configuration mode and from the server otherwise. ProcessRecord forwards
 * bound values whose names match a script parameter, serialized to CLIXML, on the hotkey.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Flurl;
using Flurl.Http;
using Nito.AsyncEx;
using PowerShellUniversal;
using Object = System.Object;

namespace UniversalAutomation.Cmdlets
{
    [Cmdlet(VerbsCommon.New, "PSUHotkey")]
    public class NewHotKeyCommand : RemoteCommand, IDynamicParameters
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 1)]
        public Script Script { get; set; }

        [Parameter]
        public Variable Credential { get; set; }

        [Parameter]
        public string Environment { get; set; }

        [Parameter]
        public ModifierKeys ModifierKeys { get; set; }

        [Parameter(Mandatory = true)]
        public Keys Keys { get; set; }

        /// <summary>
        /// Parameters that belong to this cmdlet itself. Every other bound name that matches a
        /// script parameter is forwarded, so adding a cmdlet parameter without listing it here
        /// would send it on as a script parameter.
        /// </summary>
        private readonly string[] knownParameters = new[]
        {
            nameof(Script), 
            nameof(ModifierKeys),
            nameof(ComputerName),
            nameof(AppToken),
            nameof(Keys),
            nameof(Credential),
            nameof(Environment),
            nameof(Integrated)
        };

        /// <summary>
        /// Called from both GetDynamicParameters and ProcessRecord, so the lookup runs more than
        /// once per invocation. When the script is unknown or declares no parameters, it returns an
        /// empty array.
        /// </summary>
        private ScriptParameter[] GetScriptParameters()
        {
            if (Configuration && Script != null) {
                var database = SessionState.PSVariable.GetValue("PSU_Database") as IDatabase;
                // Backslashes become the platform separator before comparing, so "Jobs\Run.ps1"
                // matches a stored "Jobs/Run.ps1" on Linux.
                var dbScript = database.Scripts.Where(m => m.FullPath == Script.FullPath.Replace('\\', Path.DirectorySeparatorChar)).FirstOrDefault();

                if (dbScript == null) {
                    return new ScriptParameter[0];
                }

                if (dbScript.ScriptParameters is null) {
                    return new ScriptParameter[0];
                }

                return dbScript.ScriptParameters.ToArray();
            }

            if (Script is null) {
                return Array.Empty<ScriptParameter>();
            }

            // An Id of 0 marks a script not yet resolved from the server. Replacing the Script
            // property with the server copy means later calls skip this lookup.
            if (Script.Id == 0) {
                Script = Client.GetScriptByName(Script.FullPath?.Replace('\\', Path.DirectorySeparatorChar)).ToResult();                
            }

            return Client.GetScriptParameters(Script).ToResult().ToArray();
        }

        public object GetDynamicParameters()
        {
            var parameters = new RuntimeDefinedParameterDictionary();
            
            var scriptParameters = GetScriptParameters();
            
            foreach (var param in scriptParameters)
            {
                Type paramType = typeof(object);

                try
                {
                    // Evaluates the declared type name as a PowerShell type literal; for example,
                    // "[int]" yields System.Int32. If the evaluation throws, the warning is
                    // written and the type stays object.
                    paramType = InvokeCommand.InvokeScript("[" + param.Type + "]").Select(m => m.BaseObject).Cast<Type>().FirstOrDefault();
                }
                catch (Exception ex)
                {
                    WriteWarning(ex.Message);
                }

                // A bare ParameterAttribute makes each script parameter an optional, named,
                // non-pipeline parameter.
                var dynamicParam = new RuntimeDefinedParameter(param.Name, paramType, new Collection<Attribute>()
                {
                    new ParameterAttribute()
                });

                parameters.Add(param.Name, dynamicParam);
            }
            return parameters;
        }

        protected override void ProcessRecord()
        {
            // Script is mandatory, so it is bound by the time ProcessRecord runs.
            var result = new HotKey()
            {
                Script = Script.FullPath?.Replace('\\', Path.DirectorySeparatorChar),
                Credential = Credential?.Name,
                Environment = Environment,
                ModifierKeys = ModifierKeys,
                Keys = Keys
            };

            var allParameters = GetScriptParameters();

            var parameters = new List<ScheduleParameter>();

            // A script without parameters leaves Parameters unset rather than assigning an empty
            // list.
            if (allParameters.Any())
            {
                // For example, a script that declares $Name, called with -Name "x", yields one
                // entry named "Name". That entry's Type is copied from the script's declaration,
                // matched without regard to case.
                foreach (var boundParameterName in MyInvocation.BoundParameters.Keys.Where(m => !knownParameters.Contains(m) && allParameters.Any(p => p.Name.Equals(m, StringComparison.OrdinalIgnoreCase))))
                {
                    var value = MyInvocation.BoundParameters[boundParameterName];

                    // The value is stored as PowerShell CLIXML so its type survives until the
                    // script runs. Only bound names that match a script parameter reach this point,
                    // so common parameters not in knownParameters are skipped.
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

            // In configuration mode the unsaved definition is written. Otherwise the object the
            // server returns replaces it.
            if (!Configuration) {
                result = Client.NewHotKey(result).ToResult();
            }

            WriteObject(result);
        }
    }
}
