/*
 * Returns the feedback records of one job from the job data service, choosing the lookup key by
 * parameter set: the Id of a piped job object, a RunId, or a numeric JobId. Each feedback record
 * is written to the pipeline on its own.
 */
using System;
using System.Management.Automation;
using PowerShellUniversal;
using Job = PowerShellUniversal.Job;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUJobFeedback")]
    public class GetJobFeedbackCommand : GrpcCommand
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
            if (ParameterSetName == "ByObject")
            {
                WriteObject(jobService.GetJobFeedback(Job.Id).ToResult(), true);
            }
            else if (ParameterSetName == "ByRunId")
            {
                WriteObject(jobService.GetJobFeedback(RunId).ToResult(), true);
            }
            else
            {
                // ById is the only remaining set, so the numeric JobId is used here.
                WriteObject(jobService.GetJobFeedback(JobId).ToResult(), true); 
            }
        }
    }
}
