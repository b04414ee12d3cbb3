/*
 * Updates a stored variable. It first resolves the id, either directly or from a piped Variable,
 * and reloads the variable. It then sets either credential fields or a serialized value, applies
 * an optional Description and Name, and saves the result through the variable model service. Six
 * parameter sets combine two ways of naming the variable (Id or Variable object) with three kinds
 * of update. The "Value" sets carry no InputObject and can change only Name and Description. The
 * "InputObject" sets store an object, and the "Credential" sets store a user name and password.
 */
using System;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Clients;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Set, "PSUVariable", DefaultParameterSetName = "VariableValue")]
    public class SetVariableValueCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "IdValue", Position = 0)]
        [Parameter(Mandatory = true, ParameterSetName = "IdInputObject", Position = 0)]
        [Parameter(Mandatory = true, ParameterSetName = "CredentialId", Position = 0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "VariableInputObject", Position = 0, ValueFromPipeline = true)]
        [Parameter(Mandatory = true, ParameterSetName = "VariableValue", Position = 0, ValueFromPipeline = true)]
        [Parameter(Mandatory = true, ParameterSetName = "CredentialVariable", Position = 0, ValueFromPipeline = true)]
        public Variable Variable { get; set; }

        [Parameter(Mandatory = false, ParameterSetName = "IdInputObject")]
        [Parameter(Mandatory = false, ParameterSetName = "VariableInputObject")]
        [Alias("Value")]
        public object InputObject { get; set; }

        [Parameter(Mandatory = false, ParameterSetName = "CredentialId")]
        [Parameter(Mandatory = false, ParameterSetName = "CredentialVariable")]
        public string UserName { get; set; }

        [Parameter(Mandatory = false, ParameterSetName = "CredentialId")]
        [Parameter(Mandatory = false, ParameterSetName = "CredentialVariable")]
        public string Password { get; set; }

        [Parameter(Mandatory = false)]
        public string Name { get; set; }

        [Parameter(Mandatory = false)]
        public string Description { get; set; }

        protected override void ProcessRecord()
        {
            IModelService<Variable> modelService = GetService<IModelService<Variable>>();

            // This is a substring test. "VariableInputObject", "VariableValue" and
            // "CredentialVariable" all contain "Variable"; the three Id sets do not.
            if (ParameterSetName.Contains("Variable"))
            {
                Id = Variable.Id;
            }

            var variable = modelService.Get(Id).ToResult();

            // A missing variable stops the cmdlet before any field is changed.
            if (variable == null)
            {
                throw new Exception("Variable not found");
            }

            switch (ParameterSetName)
            {
                case "CredentialId":
                case "CredentialVariable":
                    // The credential sets assign both fields even when they are unbound, so an
                    // omitted UserName or Password becomes null. Value is left as it was.
                    variable.UserName = UserName;
                    variable.Password = Password;
                    variable.Type = "PSCredential";
                    break;
                default:
                    // A PSCredential passed as InputObject is stored as a credential. Its password
                    // is read as plain text through GetNetworkCredential.
                    if (InputObject is PSCredential credential)
                    {
                        variable.UserName = credential.UserName;
                        variable.Password = credential.GetNetworkCredential().Password;
                        variable.Type = "PSCredential";
                    }
                    else if (MyInvocation.BoundParameters.ContainsKey(nameof(InputObject)))
                    {
                        if (InputObject is string inputObject)
                        {
                            try
                            {
                                // A string is first parsed as PSSerializer CLIXML, and a parse
                                // failure is ignored so the raw string is kept. Text that is
                                // already serialized is therefore stored once in serialized form
                                // rather than serialized twice, and plain text is serialized as a
                                // string.
                                InputObject = PSSerializer.Deserialize(inputObject);
                            }
                            catch
                            {
                            }
                        }
                        variable.Value = PSSerializer.Serialize(InputObject);
                        // Keeps an existing non-credential type and falls back to "PSObject"
                        // when none is set or the variable held a credential.
                        variable.Type = variable.Type == null || variable.Type == "PSCredential" ? "PSObject" : variable.Type;
                    }

                    break;
            }

            // Description is applied in every set when bound, and binding null clears it.
            if (MyInvocation.BoundParameters.ContainsKey(nameof(Description)))
            {
                variable.Description = Description;
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(Name)))
            {
                // A bound null or empty name throws before UpdateAsync, so none of this call's
                // changes are saved.
                if (string.IsNullOrEmpty(Name))
                {
                    throw new Exception("Variable name must not be null");
                }
                variable.Name = Name;
            }

            modelService.UpdateAsync(variable).ToResult();
        }
    }
}
