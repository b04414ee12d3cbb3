using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;

namespace UniversalAutomation
{
    public partial class RemoteCommand
    {
        /// <summary>
        /// One optional dynamic parameter per parameter of the script, typed by evaluating its
        /// type name as a type literal; a type that does not resolve leaves the parameter untyped.
        /// </summary>
        public RuntimeDefinedParameterDictionary GetScriptDynamicParameters(global::PowerShellUniversal.Script script)
        {
            var parameters = new RuntimeDefinedParameterDictionary();
            if (script == null)
            {
                return parameters;
            }

            foreach (var param in GetScriptParameters(script))
            {
                Type paramType = typeof(object);
                try
                {
                    paramType = InvokeCommand.InvokeScript("[" + param.Type + "]").Select(m => m.BaseObject).OfType<Type>().FirstOrDefault() ?? typeof(object);
                }
                catch (Exception ex)
                {
                    WriteWarning(ex.Message);
                }

                parameters.Add(param.Name, new RuntimeDefinedParameter(param.Name, paramType, new Collection<Attribute> { new ParameterAttribute() }));
            }

            return parameters;
        }
    }
}
