/*
 * Defines a cmdlet that creates a file association binding a file extension to a script, with
 * optional credential and environment names. Before binding, PowerShell calls
 * GetDynamicParameters, which asks GetScriptParameters for the script's declared parameters and
 * exposes each as a cmdlet parameter. ProcessRecord then gathers every bound dynamic parameter
 * into the association. In configuration mode the association is only written to the pipeline;
 * otherwise it is sent through Client and the returned object is written.
 */
using PowerShellUniversal;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Reflection;

namespace UniversalAutomation.Cmdlets
{
    [Cmdlet("New", "PSUFileAssociation")]
    public class NewFileAssociationCommand : RemoteCommand, IDynamicParameters
    {
        /// <summary>
        /// Bound parameter names in this list are never treated as script parameters when
        /// ProcessRecord collects values.
        /// </summary>
        private readonly string[] knownParameters = new string[] { "Script", "ComputerName", "AppToken", "Credential", "Environment", "Integrated", "Extension" };

        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 1)]
        public Script Script { get; set; }

        [Parameter]
        public Variable Credential { get; set; }

        [Parameter]
        public string Environment { get; set; }

        [Parameter]
        public string Extension { get; set; }

        private ScriptParameter[] GetScriptParameters()
        {
            // In configuration mode the script is looked up in the database object held in the
            // session variable PSU_Database; otherwise the lookup goes through Client.
            if (Configuration == true)
            {
                if (Script == null)
                {
                    return Array.Empty<ScriptParameter>();
                }

                var scripts = (this.SessionState.PSVariable.GetValue("PSU_Database") as IDatabase).Scripts;
                // Backslashes are turned into the platform separator before comparing, so on Linux
                // "dir\a.ps1" matches "dir/a.ps1"; on Windows the path is unchanged.
                var script = scripts.Where(m => m.FullPath == Script.FullPath.Replace('\\', Path.DirectorySeparatorChar)).FirstOrDefault();

                if (script == null)
                {
                    return new ScriptParameter[0];
                }

                if (script.ScriptParameters == null)
                {
                    return new ScriptParameter[0];
                }

                return script.ScriptParameters.ToArray();
            }
            else
            {
                if (Script == null)
                {
                    return Array.Empty<ScriptParameter>();
                }

                // An Id of 0 marks a script known only by path; it is resolved by name and the
                // Script property is replaced, so ProcessRecord later works with the resolved
                // object.
                if (Script.Id == 0)
                {
                    Script =  Client.GetScriptByName(Script.FullPath?.Replace('\\', Path.DirectorySeparatorChar)).ToResult();
                }

                return Client.GetScriptParameters(Script).ToResult().ToArray();
            }
        }

        public object GetDynamicParameters()
        {
            var dynamicParameters = new RuntimeDefinedParameterDictionary();
            var parameters = GetScriptParameters();
            
            var loadedTypes = AppDomain.CurrentDomain.GetAssemblies().SelectMany(x => x.GetTypes());

            foreach (var parameter in parameters)
            {
                Type type = typeof(object);

                try
                {
                    // The type name is evaluated as a PowerShell type literal, for example
                    // "[int]", so accelerators and full names both resolve; if this throws, a
                    // warning is written and the parameter keeps the object type.
                    type = this.InvokeCommand.InvokeScript("[" + parameter.Type + "]").Select(m => m.BaseObject).Cast<Type>().FirstOrDefault();
                }
                catch (Exception ex)
                {
                    WriteWarning(ex.Message);
                }

                // A default ParameterAttribute makes each dynamic parameter optional and bindable
                // only by name.
                var param = new RuntimeDefinedParameter(
                parameter.Name,
                type,
                new Collection<Attribute>()
                {
                    new ParameterAttribute()
                });

                dynamicParameters.Add(parameter.Name, param);
            }

            return dynamicParameters;
        }

        protected override void ProcessRecord()
        {
            var association = new FileAssociation()
            {
                Script = Script.FullPath?.Replace('\\', Path.DirectorySeparatorChar),
                Credential = Credential?.Name,
                Environment = Environment,
                Extension = Extension
            };

            // The script parameters are fetched again on every record, so pipeline input with
            // different scripts gets its own parameter types.
            var scriptParameters = GetScriptParameters();
            var parameters = new List<ScheduleParameter>();

            if (scriptParameters.Any())
            {
                // Any bound name outside the fixed cmdlet and common parameters is taken as a script
                // parameter; First throws if no script parameter has that name, compared without
                // case.
                foreach (var boundParameterName in this.MyInvocation.BoundParameters.Keys.Where(m => knownParameters.Contains(m) == false && Cmdlet.CommonParameters.Contains(m) == false))
                {
                    var value = this.MyInvocation.BoundParameters[boundParameterName];

                    var param = new ScheduleParameter()
                    {
                        Name = boundParameterName,
                        Value = PSSerializer.Serialize(value),
                        Type = scriptParameters.First(m => m.Name.Equals(boundParameterName, StringComparison.OrdinalIgnoreCase)).Type
                    };

                    parameters.Add(param);
                }

                // Parameters is left unset when the script declares no parameters.
                association.Parameters = parameters;
            }

            if (Configuration == false)
            {
                association = Client.NewFileAssociation(association).ToResult();
            }

            WriteObject(association);
        }
    }
}
