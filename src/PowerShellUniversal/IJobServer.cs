using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    /// <summary>
    /// Defines the operations that can be performed against a PowerShell Universal Job process
    /// </summary>
    [ServiceContract]
    public interface IJobServer : IChildProcess
    {
        /// <summary>
        /// Starts the specified script
        /// </summary>
        Task ExecuteScript(ExecuteScriptRequest request);

        /// <summary>
        /// Gets the last result of ExecuteScript
        /// </summary>
        Task<ExecuteScriptResponse> GetResult();

        /// <summary>
        /// Cancels the current non-persistent job
        /// </summary>
        Task CancelJob();
        /// <summary>
        /// Runs a specified script
        /// </summary>
        /// <param name="request">The script to execute</param>
        Task ExecutePersistentScript(ExecuteScriptRequest request);

        /// <summary>
        /// Gets the output from a completed job
        /// </summary>
        /// <param name="request">The job to get the result for</param>
        Task<ExecuteScriptResponse> GetPersistentResult(JobIdRequest request);

        /// <summary>
        /// Cancels a running job
        /// </summary>
        /// <param name="request">The job to cancel</param>
        Task CancelPersistentJob(JobIdRequest request);

        /// <summary>
        /// Shuts down the job server
        /// </summary>
        Task ShutdownServer();
    }
}
