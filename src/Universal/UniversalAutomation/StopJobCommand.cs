/*
 * Stops a job through the public client, taking either a Job object or a numeric id, both of which
 * can come from the pipeline.
 */
using System.Management.Automation;
using PowerShellUniversal;
using Job = PowerShellUniversal.Job;

namespace UniversalAutomation
{
    [Cmdlet(VerbsLifecycle.Stop, "PSUJob")]
    public class StopJobCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "Job")]
        public Job Job { get; set; }

        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "Id")]
        public long Id { get; set; }

        protected override void ProcessRecord()
        {
            var client = GetService<IPublicClient>();

            // In the Id set Job is null, so the bound Id is used; in the Job set the object's own
            // Id is used.
            client.StopJob(new JobIdRequest
            {
                Id = Job?.Id ?? Id
            }).ToResult();
        }
    }
}
