/*
 * Deletes an execution environment, given either as a pipeline object or by numeric Id. For an Id,
 * the environment is first fetched from the model service, then that fetched object is deleted.
 * The cmdlet is also exposed under the Remove-UAPowerShellVersion alias.
 */
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using UniversalAutomation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Remove, "PSUEnvironment", DefaultParameterSetName = "All", ConfirmImpact = ConfirmImpact.High)]
    [Alias("Remove-UAPowerShellVersion")]
    public class RemoveEnvironmentCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Environment", ValueFromPipeline = true, Position = 0)]
        public ExecutionEnvironment Environment { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        protected override void ProcessRecord()
        {
            var serv = GetService<IModelService<ExecutionEnvironment>>();

            if (ParameterSetName == "Id")
            {
                // The Id path fetches the model first, because DeleteAsync takes the environment
                // object rather than an Id.
                var environment = serv.Get(Id).ToResult();
                serv.DeleteAsync(environment).ToResult();
            }
            else
            {
                // A piped environment is deleted as given, without re-reading it from the service.
                serv.DeleteAsync(Environment).ToResult();
            }
        }
    }
}
