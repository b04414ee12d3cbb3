/*
 * Turns a table of bound parameter names and values into schedule parameters, each holding a name,
 * a type name and a value serialized with PSSerializer. The type is taken from script metadata
 * matched by name ignoring case, else from the value's runtime type, else System.Object.
 * Credentials, and secure strings when secret references are enabled, become variable references.
 * Switches become booleans, and string values for other resolvable types are converted first. The
 * verbose callback is called once per bound key.
 */
using Grpc.Net.Client;
using Grpc.Net.Client.Web;
using PowerShellUniversal;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UniversalAutomation.Cmdlets;

internal static class ScheduleParameterBuilder
{
        /// <summary>
        /// Output follows the hashtable's key order, which Hashtable does not fix; a null table
        /// throws when its Keys are read.
        /// </summary>
        public static List<ScheduleParameter> Build(Hashtable parameters, IEnumerable<ScriptParameter> scriptParameters, Action<string> writeVerbose, bool useSecretReferences = false)
        {
            var scheduleParameters = new List<ScheduleParameter>();
            // Null metadata is treated as empty, so every type then falls back to the value's own
            // type.
            var parameterMetadata = (scriptParameters ?? Array.Empty<ScriptParameter>()).ToArray();

            foreach (string boundParameterName in parameters.Keys)
            {
                object value = parameters[boundParameterName];
                writeVerbose($"Parameter {boundParameterName} is bound.");

                // Example: key "count" with value 5 and no matching metadata gives "System.Int32";
                // a null value with no metadata gives "System.Object".
                string type = parameterMetadata.FirstOrDefault(m => m.Name.Equals(boundParameterName, StringComparison.OrdinalIgnoreCase))?.Type
                           ?? value?.GetType().FullName
                           ?? typeof(object).FullName;

                // Without useSecretReferences, a SecureString type is not special and falls
                // through to the general branch.
                bool secretParameter = useSecretReferences && type.Equals(typeof(System.Security.SecureString).FullName, StringComparison.OrdinalIgnoreCase);
                if (type.Equals(typeof(System.Management.Automation.PSCredential).FullName, StringComparison.OrdinalIgnoreCase) || secretParameter)
                {
                    // A null secure string or null credential is skipped entirely.
                    if (value == null)
                    {
                        continue;
                    }

                    // Credentials skip this check, so any non-null credential value is accepted
                    // and its ToString text is stored.
                    if (secretParameter && value is not string && value is not Variable)
                    {
                        throw new ArgumentException($"Schedule parameter '{boundParameterName}' requires the name of a string secret variable.");
                    }

                    // The stored value is the serialized name text, not the secret itself, and
                    // Variable is set to true.
                    string secretVariableName = value.ToString();
                    scheduleParameters.Add(new ScheduleParameter
                    {
                        Name = boundParameterName,
                        Value = System.Management.Automation.PSSerializer.Serialize(secretVariableName),
                        Type = type,
                        Variable = true
                    });
                }
                else if (type.Equals(typeof(System.Management.Automation.SwitchParameter).FullName, StringComparison.OrdinalIgnoreCase))
                {
                    // A switch is stored as the truth of its value, so $false stays false.
                    scheduleParameters.Add(new ScheduleParameter
                    {
                        Name = boundParameterName,
                        Value = System.Management.Automation.PSSerializer.Serialize(System.Management.Automation.LanguagePrimitives.IsTrue(value)),
                        Type = type
                    });
                }
                else
                {
                    object typedValue = value;
                    // Type.GetType returns null for a name it cannot resolve, and the value is
                    // then serialized unconverted.
                    var targetType = System.Type.GetType(type);

                    // Only string values are converted, and only toward a resolved non-string
                    // type; example: type "System.Int32" with value "42" becomes 42 before
                    // serializing, and a failed conversion throws out of Build.
                    if (value is string && targetType != null && targetType != typeof(string))
                    {
                        typedValue = System.Management.Automation.LanguagePrimitives.ConvertTo(value, targetType);
                    }

                    scheduleParameters.Add(new ScheduleParameter
                    {
                        Name = boundParameterName,
                        Value = System.Management.Automation.PSSerializer.Serialize(typedValue),
                        Type = type
                    });
                }
            }

            return scheduleParameters;
        }
    
}
