/*
 * Terminal connection states, from connecting to terminated, including idle.
 */
namespace PowerShellUniversal
{
    public enum TerminalStatus
    {
        Connecting,
        Connected,
        Idle,
        Terminated
    }
}
