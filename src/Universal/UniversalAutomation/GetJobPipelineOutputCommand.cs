/*
 * Reads the serialized pipeline output of one job and writes the deserialized objects back to the
 * PowerShell pipeline. A JobIdRequest is built from whichever key the parameter set supplies, the
 * job is fetched, and its stored pipeline data is deserialized from CLIXML.
 */
using System;
using System.Management.Automation;
using PowerShellUniversal;
using Job = PowerShellUniversal.Job;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUJobPipelineOutput")]
    public class GetJobPipelineOutputCommand : GrpcCommand
    {
        [Parameter(
            Mandatory = true,
            ParameterSetName = "ById")]
        public long JobId { get; set; }

        [Parameter(
            Mandatory = true,
            ParameterSetName = "ByRunId")]
        public Guid RunId { get; set; }
        
        [Parameter(
            Mandatory = true,
            ParameterSetName = "ByObject",
            ValueFromPipeline = true)]
        public Job Job { get; set; }

        protected override void ProcessRecord()
        {
            var jobService = GetService<IJobDataService>();

            JobIdRequest request;
            if (ParameterSetName == "ByObject")
            {
                request = new JobIdRequest(Job.Id);
            }
            else if (ParameterSetName == "ByRunId")
            {
                request = new JobIdRequest(RunId);
            }
            else
            {
                request = new JobIdRequest(JobId);
            }
            
            var job = jobService.GetJob(request).ToResult();
            // A missing job ends the record with an exception instead of asking for pipeline data
            // of a job that does not exist.
            if (job is null)
            {
                throw new Exception("Job not found.");
            }
            
            var pipelineOutput = jobService.GetPipelineDataAsync(job).ToResult();

            // Output is written only when data exists; a null result or an empty Data string
            // produces nothing. Enumeration unrolls a deserialized collection into separate
            // objects.
            if (!string.IsNullOrEmpty(pipelineOutput?.Data))
            {
                WriteObject(PSSerializer.Deserialize(pipelineOutput.Data), true);
            }
        }
    }
}
