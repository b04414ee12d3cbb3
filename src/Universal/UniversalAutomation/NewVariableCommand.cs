/*
 * Creates a variable after normalizing its value into a serialized string plus a type name. It
 * first rejects a duplicate name unless -Force or configuration mode is on. It then tries to read
 * a string value as serialized PowerShell data, turns -InputObject into serialized text, and
 * builds the Variable. Finally, a chain of value checks sets Value, Type and, for credentials,
 * UserName and Password. The first matching branch wins, and each later branch assumes the earlier
 * ones did not match.
 */
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using System;
using System.Linq;
using System.Management.Automation;
namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.New, "PSUVariable", DefaultParameterSetName = "Value")]
    public class NewVariableCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        [Parameter]
        public string Type { get; set; } = "System.String";

        [Parameter(ParameterSetName = "Value")]
        [Parameter(ParameterSetName = "Secret")]
        public object Value { get; set; }

        [Parameter(ParameterSetName = "InputObject")]
        [Parameter(ParameterSetName = "Secret")]
        public object InputObject { get; set; }

        [Parameter(ParameterSetName = "Secret", Mandatory = true)]
        public string Vault { get; set; }

        [Parameter]
        public string Description { get; set; }

        [Parameter]
        public SwitchParameter DisableRunAsSupport { get; set; }

        [Parameter]
        public SwitchParameter Database { get; set; }

        [Parameter]
        public SwitchParameter Required { get; set; }

        [Parameter]
        public string[] Role { get; set; }

        [Parameter]
        public SwitchParameter Force { get; set; }

        [Parameter]
        public VariableScope Scope { get; set; }

        [Parameter]
        public Tag[] Tag { get; set; }

        [Parameter]
        public SwitchParameter PasswordNotRequired { get; set; }

        protected override void ProcessRecord()
        {
            // The name check is case-insensitive over every stored variable. It loads them all and
            // throws a terminating exception on a match. Both -Force and Configuration skip the
            // check entirely.
            if (!Force && !Configuration && GetService<IModelService<Variable>>().GetAll().ToResult().Any(m => m.Name.EqualsIgnoreCase(Name)))
            {
                throw new Exception($"A Variable with the name: \"{Name}\" already exists. Provide a unique name.");
            }

            if (Value is string s)
            {
                try
                {
                    // A string holding serialized PowerShell XML is turned back into its object.
                    // Any other string, such as "hello", makes Deserialize throw, and the
                    // exception is swallowed so the original string stays.
                    Value = PSSerializer.Deserialize(s);
                }
                catch
                {

                }
            }

            if (ParameterSetName == "InputObject" && InputObject != null)
            {
                // Input objects are serialized here, so Value becomes a string and Type is forced
                // to "PSObject" before the model is built.
                Value = PSSerializer.Serialize(InputObject);
                Type = "PSObject";
            }

            var variable = new Variable
            {
                Name = Name,
                Type = Type,
                Vault = Vault,
                Description = Description,
                DisableRunAsSupport = DisableRunAsSupport.IsPresent,
                ReadOnly = InReadonlyRegion,
                Database = Database,
                Required = Required,
                Role = Role?.ToList(),
                Force = Force,
                Scope = Scope,
                Tags = Tag?.Select(m => m.Name).ToList(),
                PasswordNotRequired = PasswordNotRequired
            };

            if (Value == null && !Database)
            {
                // Type defaults to "System.String", so the "String" fallback only applies when
                // -Type was explicitly null. Later branches can still overwrite both fields.
                variable.Value = string.Empty;
                variable.Type = Type ?? "String";
            }

            if (Value is PSCredential c)
            {
                // Credentials are stored as the user name plus the plain-text password from
                // GetNetworkCredential, with Type forced to "PSCredential".
                variable.UserName = c.UserName;
                variable.Password = c.GetNetworkCredential().Password;
                variable.Type = "PSCredential";
            }
            else if (Value is PSObject pso && pso.BaseObject is PSCredential c2)
            {
                // Same handling for a credential wrapped in a PSObject, as Deserialize can return.
                variable.UserName = c2.UserName;
                variable.Password = c2.GetNetworkCredential().Password;
                variable.Type = "PSCredential";
            }
            else if (variable.Type.EqualsIgnoreCase("System.Collections.ArrayList"))
            {
                // For a declared ArrayList type, the value is serialized but the caller's Type
                // string is kept.
                variable.Value = PSSerializer.Serialize(Value);
            }
            else if (ParameterSetName == "InputObject" && InputObject != null)
            {
                // Value already holds the serialized string from the InputObject step, so a cast
                // is enough.
                variable.Value = (string)Value;
            }
            else if (Value != null)
            {
                // Type is replaced by the runtime type. For example, Value 5 gives "System.Int32"
                // regardless of -Type, and a plain string that failed deserialization gives
                // "System.String".
                variable.Value = PSSerializer.Serialize(Value);
                variable.Type = Value?.GetType().FullName;
            }
            else if (Vault == null && !Database)
            {
                // Reached only when Value is null and neither Vault nor Database applies, which
                // resets Type to "System.String".
                variable.Value = string.Empty;
                variable.Type = typeof(string).FullName;
            }

            if (!this.Configuration)
            {
                variable = GetService<IModelService<Variable>>().CreateAsync(variable).ToResult();
            }

            WriteObject(variable);
        }
    }
}
