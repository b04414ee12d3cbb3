/*
 * Job lifecycle states, including transitional ones such as Canceling and outcomes such as
 * SkippedLimit and SkippedTimeout.
 */
namespace PowerShellUniversal
{
    public enum JobStatus
    {
        Queued,
        Running,
        Completed,
        Failed,
        WaitingOnFeedback,
        Canceled,
        Canceling,
        Historical,
        Active,
        TimedOut,
        Warning,
        Error,
        InBreakpoint,
        Suspended,
        SkippedLimit,
        SkippedTimeout
    }
}
