/*
 * Deletes the stored pipeline output of one job per record, identified by JobId, which can come
 * from the pipeline; nothing is written to the output.
 */
using System.Management.Automation;
using PowerShellUniversal;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Remove, "PSUJobPipelineOutput")]
    public class RemovePipelineOutputCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true, ParameterSetName = "ById")]
        public long JobId { get; set; }

        protected override void ProcessRecord()
        {
            var jobDataService = GetService<IJobDataService>();
            jobDataService.RemovePipelineDataAsync(new JobIdRequest(JobId)).ToResult();
        }
    }
}
