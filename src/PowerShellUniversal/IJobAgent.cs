using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    /// <summary>
    /// Contract a job agent uses to report back. Each operation has a sync and a ValueTask form
    /// that carry the same message types.
    /// </summary>
    [ServiceContract]
    public interface IJobAgent
    {
        /// <summary>
        /// Sets information about the current agent
        /// </summary>
        void SetAgentInformation(AgentInformation agentInformation);

        /// <summary>
        /// Writes a log message
        /// </summary>
        void Log(AgentLogMessage logMessage);

        /// <summary>
        /// Writes an error for the job
        /// </summary>
        void WriteError(JobError jobError);

        /// <summary>
        /// Writes information to the host
        /// </summary>
        void Write(JobWriteHost writeHost);

        /// <summary>
        /// Reports progress to the server
        /// </summary>
        void ReportProgress(JobProgress progress);

        /// <summary>
        /// Requests feedback from the user
        /// </summary>
        JobFeedbackResponse RequestFeedback(JobFeedbackRequest request);

        /// <summary>
        /// Sets information about the current agent
        /// </summary>
        ValueTask SetAgentInformationAsync(AgentInformation agentInformation);

        /// <summary>
        /// Writes a log message
        /// </summary>
        ValueTask LogAsync(AgentLogMessage logMessage);

        /// <summary>
        /// Writes an error for the job
        /// </summary>
        ValueTask WriteErrorAsync(JobError jobError);

        /// <summary>
        /// Writes information to the host
        /// </summary>
        ValueTask WriteAsync(JobWriteHost writeHost);

        /// <summary>
        /// Reports progress to the server
        /// </summary>
        ValueTask ReportProgressAsync(JobProgress progress);

        /// <summary>
        /// Requests feedback from the user
        /// </summary>
        ValueTask<JobFeedbackResponse> RequestFeedbackAsync(JobFeedbackRequest request);
    }
}
