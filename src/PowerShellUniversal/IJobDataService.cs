/*
 * Declares a service contract over job data: reading jobs, their child jobs, output, pipeline
 * output, feedback, logs and parameters, plus removing pipeline data and updating feedback. Most
 * calls identify the job with a JobIdRequest, and all return ValueTask, several wrapped in
 * Response.
 */
using System.Threading.Tasks;
using UniversalAutomation.ViewModels;
using System.ServiceModel;
using System.Collections.Generic;

namespace PowerShellUniversal
{
    [ServiceContract]
    public interface IJobDataService
    {
        ValueTask RemovePipelineDataAsync(JobIdRequest job);
        /// <summary>
        /// Unlike most members, this takes a whole Job rather than a JobIdRequest.
        /// </summary>
        ValueTask<Response<JobPipelineOutput>> GetPipelineDataAsync(Job job);
        ValueTask<Response<Job>> GetJob(JobIdRequest jobId);
        ValueTask<Response<Job>> GetMinimalJobAsync(JobIdRequest jobId);
        /// <summary>
        /// Looks up by script string rather than by job id, and returns a bare Job with no Response
        /// wrapper.
        /// </summary>
        ValueTask<Job> GetLastJob(string script);
        ValueTask<IEnumerable<Job>> GetJobsForSchedule(string scheduleName);
        ValueTask<Response<IEnumerable<JobFeedback>>> GetJobFeedback(JobIdRequest jobId);
        ValueTask<JobPagedViewModel> GetJobs(JobPagedViewModel viewModel);
        ValueTask<IEnumerable<Job>> GetChildJobs(JobIdRequest id);
        ValueTask<IEnumerable<JobOutput>> GetJobOutput(JobIdRequest jobId);
        ValueTask<IEnumerable<JobPipelineOutput>> GetJobPipelineOutput(JobIdRequest jobId);
        ValueTask<Response<JobLog>> GetJobLog(JobIdRequest jobId);
        ValueTask<Response<JobFeedback>> UpdateJobFeedback(JobFeedback item);
        ValueTask<IEnumerable<JobParameter>> GetJobParameter(JobIdRequest jobId);
    }
}
