/*
 * Returns the parameters of one job from the job data service, keyed by the Id of a piped job
 * object, a RunId, or a numeric JobId depending on the parameter set. Each returned parameter is
 * written to the pipeline on its own.
 */
using System.Management.Automation;
using PowerShellUniversal;
using Job = PowerShellUniversal.Job;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUJobParameter")]
    public class GetJobParameterCommand : GrpcCommand
    {
        [Parameter(
            Mandatory = true,
            ParameterSetName = "ById")]
        public long JobId { get; set; }

        [Parameter(
            Mandatory = true,
            ParameterSetName = "ByRunId")]
        public System.Guid RunId { get; set; }
        
        [Parameter(
            Mandatory = true,
            ParameterSetName = "ByObject",
            ValueFromPipeline = true)]
        public Job Job { get; set; }

        protected override void ProcessRecord()
        {
            var jobService = GetService<IJobDataService>();
            if (ParameterSetName == "ByObject")
            {
                WriteObject(jobService.GetJobParameter(Job.Id).ToResult(), true);
            }
            else if (ParameterSetName == "ByRunId")
            {
                WriteObject(jobService.GetJobParameter(RunId).ToResult(), true);
            }
            else
            {
                // Reached only for the ById set, the single remaining set.
                WriteObject(jobService.GetJobParameter(JobId).ToResult(), true);
            }
        }
    }
}
