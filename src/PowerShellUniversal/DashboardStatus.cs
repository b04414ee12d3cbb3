/*
 * Six dashboard states, numbered by position, so Stopped is 0 and the default.
 */
namespace PowerShellUniversal
{
    public enum DashboardStatus
    {
        Stopped,
        Started,
        StartFailed,
        Starting,
        Debugging,
        Deploying
    }
}
