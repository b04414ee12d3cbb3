/*
 * Answers a pending job feedback request by writing the response text into the given feedback
 * object, marking it complete and sending it back through the job data service.
 */
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Set, "PSUJobFeedback")]
    public class SetJobFeedbackCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public JobFeedback JobFeedback { get; set; }          
        
        [Parameter]
        public string Response { get; set; }

        protected override void ProcessRecord()
        {
            // Response is optional, so an unanswered call stores null as Data but still marks the
            // feedback complete.
            JobFeedback.Data = Response;
            JobFeedback.Complete = true;
            GetService<IJobDataService>().UpdateJobFeedback(JobFeedback).ToResult();
        }
    }
}
