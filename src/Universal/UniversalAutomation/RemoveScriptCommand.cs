/*
 * Deletes a script through IScriptService, either one looked up by Id or one passed on the
 * pipeline, and calls ShouldProcess with the script's name before each delete.
 */
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Remove, "PSUScript", SupportsShouldProcess = true, ConfirmImpact = ConfirmImpact.High, DefaultParameterSetName = "All")]
    public class RemoveScriptCommand : GrpcCommand
    {
        [Parameter(Mandatory = true,ValueFromPipeline = true,ParameterSetName = "Script",Position=0)]
        public Script Script { get; set; }
        [Parameter(Mandatory = true,ParameterSetName = "Id",Position=0)]
        public long Id { get; set; }

        protected override void ProcessRecord()
        {
            var securityContext = GetService<IScriptService>();

            if (ParameterSetName == "Id")
            {
                // The Id route fetches the script first so the confirmation prompt can show its
                // name, and the fetched object is the one deleted.
                var script = securityContext.Get(Id).ToResult();
                if (ShouldProcess(script.Name, "Remove script"))
                {
                    securityContext.DeleteAsync(script).ToResult();
                }
            }
            else
            {
                if (ShouldProcess(Script.Name, "Remove script"))
                {
                    securityContext.DeleteAsync(Script).ToResult();
                }
            }
        }
    }
}
