/*
 * Clears the connection defaults that Connect-PSUServer keeps, both as static fields on
 * ConnectServerCommand and as session variables. It then removes the integrated-session variables
 * and turns off the integrated connection on the host's execution context when that context
 * supports it.
 */
using PowerShellUniversal;
using System.Management.Automation;
using UniversalAutomation;

namespace Universal.Cmdlets
{
    [Cmdlet(VerbsCommunications.Disconnect, "PSUServer")]
    public class DisconnectServerCommand : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            // Resetting the shared statics on ConnectServerCommand drops the process-wide
            // defaults, while the script that follows removes the per-runspace copies.
            ConnectServerCommand.DefaultCredential = null;
            ConnectServerCommand.DefaultComputerName = null;
            ConnectServerCommand.DefaultAppToken = null;
            ConnectServerCommand.DefaultUseDefaultCredentials = false;
            // Connect-PSUServer -Scope Runspace makes these read-only, so they are removed with -Force.
            InvokeCommand.InvokeScript(false, ScriptBlock.Create("Remove-Variable -Name DefaultAppToken, DefaultComputerName, DefaultCredential, DefaultUseDefaultCredentials -Force -ErrorAction SilentlyContinue"), null);

            SessionState.PSVariable.Remove("PSUSecurityModel");
            SessionState.PSVariable.Remove("PSUIntegratedPort");
            SessionState.PSVariable.Remove("PSUSecurityContextId");
            SessionState.PSVariable.Remove("SecurityContext");
            SessionState.PSVariable.Remove("ServiceProvider");


            // Only a context that implements IPSUExecutionContextController can drop the
            // integrated connection; any other result, including null, is skipped.
            if (GrpcServices.GetPSUExecutionContext(Host) is IPSUExecutionContextController controller)
            {
                controller.DisableIntegratedConnection();
            }
        }
    }
}
