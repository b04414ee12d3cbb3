/*
 * Reads variables by Id, by case-insensitive name, or all of them. It can emit either the variable
 * records or only their values. Every branch sends its output through one local delegate, so
 * ValueOnly is applied the same way everywhere.
 */
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using System;
using System.Linq;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUVariable", DefaultParameterSetName ="All")]
    public class GetVariableCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Name", Position = 0)]
        public string? Name { get; set; }

        [Parameter]
        public SwitchParameter ValueOnly { get; set; }

        protected override void EndProcessing()
        {
            // With ValueOnly, the stored value is first treated as PowerShell CLIXML and
            // deserialized. If deserialization throws, for example because the value is not
            // CLIXML, the raw value is written instead.
            Action<Variable?> WriteOutput = (variable) =>
            {
                if (ValueOnly)
                {
                    try
                    {
                        WriteObject(System.Management.Automation.PSSerializer.Deserialize(variable?.Value));
                    }
                    catch
                    {
                        WriteObject(variable?.Value);
                    }
                    
                }
                else
                {
                    WriteObject(variable);
                }
            };

            var client = GetService<IModelService<Variable>>();

            if (ParameterSetName == "Id")
            {
                var variable = client.Get(Id).ToResult();
                WriteOutput(variable);
            }
            else if(ParameterSetName == "Name")
            {
                // Only the first name match is written. A name with no match writes a null result
                // rather than raising an error.
                var variable = client.GetAll().ToResult().FirstOrDefault(m => m.Name.EqualsIgnoreCase(Name));
                WriteOutput(variable);
            }
            else
            {
                // Each variable passes through WriteOutput on its own, so ValueOnly applies per
                // item.
                foreach(var variable in client.GetAll().ToResult())
                {
                    WriteOutput(variable);
                }
            }
        }
    }
}
