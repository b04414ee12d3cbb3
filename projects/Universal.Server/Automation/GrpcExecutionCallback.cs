using Nito.AsyncEx;

namespace PowerShellUniversal.Automation;

/// <summary>
/// The IJobAgent a job process calls back on (served on the Grpc.Core server GrpcJobProcess
/// starts). Everything but the handshake is forwarded to the current job's callback; the
/// handshake (SetAgentInformation) carries the port the process serves IJobServer on and
/// releases JobReady.
/// </summary>
public class GrpcExecutionCallback : IJobAgent
{
    private IJobAgent _executionCallback;

    public GrpcExecutionCallback(IJobAgent executionCallback)
    {
        _executionCallback = executionCallback;
    }

    /// <summary>
    /// Set once the process has told its port.
    /// </summary>
    public AsyncManualResetEvent JobReady { get; } = new AsyncManualResetEvent(false);

    public int? Port { get; private set; }

    /// <summary>
    /// Points the forwarding at another job's callback (a process that runs one job after another).
    /// </summary>
    public void SetExecutionCallback(IJobAgent executionCallback)
    {
        _executionCallback = executionCallback;
    }

    public void SetAgentInformation(AgentInformation agentInformation)
    {
        Port = agentInformation.Port;
        JobReady.Set();
    }

    public ValueTask SetAgentInformationAsync(AgentInformation agentInformation)
    {
        SetAgentInformation(agentInformation);
        return ValueTask.CompletedTask;
    }

    public void Log(AgentLogMessage logMessage) => _executionCallback.Log(logMessage);

    public void WriteError(JobError jobError) => _executionCallback.WriteError(jobError);

    public void Write(JobWriteHost writeHost) => _executionCallback.Write(writeHost);

    public void ReportProgress(JobProgress progress) => _executionCallback.ReportProgress(progress);

    public JobFeedbackResponse RequestFeedback(JobFeedbackRequest request) => _executionCallback.RequestFeedback(request);

    public ValueTask LogAsync(AgentLogMessage logMessage) => _executionCallback.LogAsync(logMessage);

    public ValueTask WriteErrorAsync(JobError jobError) => _executionCallback.WriteErrorAsync(jobError);

    public ValueTask WriteAsync(JobWriteHost writeHost) => _executionCallback.WriteAsync(writeHost);

    public ValueTask ReportProgressAsync(JobProgress progress) => _executionCallback.ReportProgressAsync(progress);

    public ValueTask<JobFeedbackResponse> RequestFeedbackAsync(JobFeedbackRequest request) => _executionCallback.RequestFeedbackAsync(request);
}
