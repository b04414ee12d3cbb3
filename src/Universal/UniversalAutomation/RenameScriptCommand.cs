/*
 * Renames a script by setting Name on the Script object it receives and sending the whole object
 * to IScriptService.UpdateAsync; nothing is written to the output.
 */
using System;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Rename,"PSUScript",DefaultParameterSetName = "All")]
    public class RenameScriptCommand : GrpcCommand
    {
        [Parameter(ValueFromPipeline = true,Position = 0,Mandatory = true)]
        public Script Script { get; set; }

        [Parameter(ValueFromPipeline = false,Position = 1,Mandatory = true)]
        public string Name { get; set; }

        protected override void ProcessRecord()
        {
            var securityContext = GetService<IScriptService>();

            if (MyInvocation.BoundParameters.ContainsKey("Name"))
            {
                if (string.IsNullOrEmpty(Name))
                {
                    throw new Exception("Script Name must not be null");
                }

                // This changes the caller's object in place, so the new name stays on it even if
                // the update then fails. A whitespace-only name passes the check above.
                Script.Name = Name;
            }

            securityContext.UpdateAsync(Script).ToResult();
        }
    }
}
