namespace PowerShellUniversal;

public static class JobStatusExtension
{
    /// <summary>
    /// True once the job has stopped for good: it completed, failed, was canceled, timed out, was
    /// skipped or is kept as history. Queued, running, waiting, canceling and suspended jobs are not
    /// finished.
    /// </summary>
    public static bool IsFinished(this JobStatus status) => status is JobStatus.Completed or JobStatus.Failed or JobStatus.Canceled
        or JobStatus.TimedOut or JobStatus.Warning or JobStatus.Error or JobStatus.Historical or JobStatus.SkippedLimit or JobStatus.SkippedTimeout;
}
