/*
 * Five agent log levels, numbered by position from Error (0) to Verbose (4).
 */
namespace PowerShellUniversal
{
    public enum AgentLogLevel
    {
        Error,
        Warning,
        Information,
        Debug,
        Verbose
    }
}
