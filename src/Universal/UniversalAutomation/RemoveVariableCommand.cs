/*
 * Deletes a variable given as an object or found by name, optionally asking for its secret to be
 * removed as well. Name lookup reads every variable and takes the first case-insensitive match. A
 * name with no match ends the call silently.
 */
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Remove, "PSUVariable", DefaultParameterSetName = "All", SupportsShouldProcess = true, ConfirmImpact = ConfirmImpact.High)]
    public class RemoveVariableCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "Variable")]
        public Variable Variable { get; set; }

        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "Name")]
        public string Name { get; set; }

        [Parameter]
        public SwitchParameter RemoveSecret { get; set; }

        protected override void ProcessRecord()
        {
            var service = GetService<IModelService<Variable>>();

            if (ParameterSetName == "Name")
            {
                // This overwrites the Variable property with the looked-up match, or null, so the
                // steps below share one path for both parameter sets.
                Variable = service.GetAll().ToResult().FirstOrDefault(m => m.Name.EqualsIgnoreCase(Name));
            }

            // An unknown name returns without writing an error or any output.
            if (Variable == null)
            {
                return;
            }

            // The flag is set on the variable object itself, including a piped one, before
            // confirmation, so it is already set even if ShouldProcess declines.
            Variable.DeleteSecret = RemoveSecret;

            if (ShouldProcess(Variable.Name, "Remove variable"))
            {
                service.DeleteAsync(Variable).ToResult();
            }
        }
    }
}
