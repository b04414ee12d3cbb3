/*
 * Deletes a trigger through IModelService<Trigger>, either fetched by Id or passed on the
 * pipeline. No ShouldProcess call is made, so each record is deleted as soon as it is processed.
 */
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Remove, "PSUTrigger", ConfirmImpact = ConfirmImpact.High, DefaultParameterSetName = "All")]
    public class RemoveTriggerCommand : GrpcCommand
    {
        [Parameter(Mandatory = true,ValueFromPipeline = true,ParameterSetName = "Trigger", Position = 0)]
        public Trigger Trigger { get; set; }

        [Parameter(Mandatory = true,ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        protected override void ProcessRecord()
        {
            var securityContext = GetService<IModelService<Trigger>>();

            if (ParameterSetName == "Id")
            {
                // The Id route loads the trigger and passes the loaded object to DeleteAsync.
                var trigger = securityContext.Get(Id).ToResult();
                securityContext.DeleteAsync(trigger).ToResult();
            }
            else
            {
                securityContext.DeleteAsync(Trigger).ToResult();
            }
        }
    }
}
